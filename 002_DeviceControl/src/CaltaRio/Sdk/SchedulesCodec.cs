namespace CaltaRio.Sdk;

/// <summary>GetChannelListJson: each channel's recording schedule, seven days of schedule entries.</summary>
internal static class SchedulesCodec
{
    internal sealed record ChannelSchedule(int Channel, IReadOnlyList<IReadOnlyList<string>> Days);

    public static IReadOnlyList<ChannelSchedule> ToChannelSchedules(IReadOnlyList<(int, string[][])> schedules)
        => schedules.Select(entry => new ChannelSchedule(entry.Item1, entry.Item2)).ToArray();
}
