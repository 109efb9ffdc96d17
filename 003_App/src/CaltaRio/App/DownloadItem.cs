using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CaltaRio.App;

/// <summary>
/// One entry of the download list: the file it writes, its progress in percent and its status
/// line. Running stays true from queueing until the job that owns it ends it.
/// </summary>
internal sealed class DownloadItem : INotifyPropertyChanged
{
  private int progress;
  private string status = string.Empty;
  private bool running = true;

  public DownloadItem(string name, string path)
  {
    Name = name;
    Path = path;
  }

  public event PropertyChangedEventHandler? PropertyChanged;

  public string Name { get; }

  public string Path { get; }

  public int Progress
  {
    get => progress;
    set
    {
      Set(ref progress, value);
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasProgress)));
    }
  }

  /// <summary>True while the job runs and has reported progress: the list shows the bar, else the status line.</summary>
  public bool HasProgress => Running && Progress > 0;

  public string Status
  {
    get => status;
    set => Set(ref status, value);
  }

  public bool Running
  {
    get => running;
    set
    {
      Set(ref running, value);
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasProgress)));
    }
  }

  private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
  {
    if (EqualityComparer<T>.Default.Equals(field, value))
      return;
    field = value;
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
  }
}
