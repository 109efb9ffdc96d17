using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Localization;

namespace Playback;

/// <summary>Fire-and-forget 작업 지원: 프로세스 시작, 출력 리더 스레드.</summary>
internal static class ProcessRunner
{
    public static async Task<Process> StartProcessAsync(ProcessStartInfo startInfo, string failure)
    {
        // Process.Start can return null without throwing; that case becomes an
        // InvalidOperationException carrying the failure text.
        return await Task.Run(() => Process.Start(startInfo)) ?? throw new System.InvalidOperationException(failure);
    }

    /// <summary>백그라운드 스레드에서 작업을 실행한다. 이름은 진단(스레드 덤프)용.</summary>
    public static void RunOnBackgroundThread(string name, System.Action action) => new Thread(action.Invoke) { IsBackground = true, Name = name }.Start();

    /// <summary>리디렉션 파이프를 비워 자식 프로세스가 파이프 버퍼 실속으로 출력 중간에 멈추지 않게 한다.
    /// 호출자 코드를 막지 않도록 별도 스레드에서 EOF(자식 종료)까지 읽는다.</summary>
    public static void DrainStream(StreamReader reader)
    {
        RunOnBackgroundThread(StringTable.aKE(), () =>
        {
            // Reading until Read returns 0 consumes the stream to end-of-file; the data is
            // discarded.
            try { var buffer = new char[1024]; while (reader.Read(buffer, 0, buffer.Length) > 0) { } }
            catch (System.Exception exception) when (exception is System.IO.IOException or System.ObjectDisposedException) { /* 파이프가 닫힌 뒤 측장(예: Dispose) 무시 */ }
        });
    }
}
