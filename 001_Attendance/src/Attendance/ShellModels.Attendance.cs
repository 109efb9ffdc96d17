/*
 * Declares two immutable positional records for attendance data: one row per person per day, with
 * punch times, late and early minutes, hours and status, and one row of per-person counts and
 * totals.
 */
using System;
using System.Collections.Generic;

namespace Attendance;

public sealed partial record DailyAttendance(
    DateOnly Day,
    string Code,
    string Name,
    string Group,
    string? Shift,
    DateTime? In,
    DateTime? Out,
    int LateMinutes,
    int EarlyMinutes,
    double WorkedHours,
    double OvertimeHours,
    double Credit,
    string Status,
    string? Symbol,
    int Punches,
    bool Manual,
    string Cameras,
    double Leave);

/// <summary>
/// Record equality compares Symbols by list reference, not by list contents, so two summaries with
/// equal symbol lists can still be unequal.
/// </summary>
public sealed record AttendanceSummary(
    string Code,
    string Name,
    string Group,
    double Credits,
    int DaysPresent,
    int LateTimes,
    int LateMinutes,
    int EarlyTimes,
    int EarlyMinutes,
    double OvertimeHours,
    int Absent,
    double Leave,
    int Holidays,
    int Missing,
    IReadOnlyList<string> Symbols);
