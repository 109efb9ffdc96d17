namespace CaltaRio.Core;

public sealed record CameraCapabilities(Uri? Media, Uri? Media2, Uri? Ptz, Uri? Events, Uri? Imaging);
public sealed record CameraSession(DeviceInformation Device, CameraCapabilities Capabilities, IReadOnlyList<MediaProfile> Profiles);
public sealed record PtzPreset(string Token, string Name) { public override string ToString()=>Name; }
public sealed record CameraEvent(DateTimeOffset ReceivedAt,string Topic,string Detail);
public sealed record LiveGroupMember(Guid CameraId, int Channel = 1, bool Substream = true);
public sealed record LiveGroup
{
 /// <summary>Bố cục phổ biến; mở rộng được mà không đổi dữ liệu đã lưu.</summary>
 public static readonly int[] Layouts={1,4,9,16,36,64};
 public Guid Id{get;init;}=Guid.NewGuid();
 public string Name{get;init;}="Nhóm mới";
 public IReadOnlyList<LiveGroupMember> Members{get;init;}=[];
 public int Layout{get;init;}
 /// <summary>Ô đích của từng kênh, cùng thứ tự Members. Null = xếp theo vị trí.</summary>
 public IReadOnlyList<int>? Places{get;init;}
 public bool IsLayout=>Layout>0 && Places is {} p && p.Count==Members.Count;
 public override string ToString()=>$"{Name} · {Members.Count} kênh";
 public void Validate()
 {
  if(Id==Guid.Empty||string.IsNullOrWhiteSpace(Name)||Name.Length>80) throw new ArgumentException("Tên nhóm phải có 1–80 ký tự.");
  if(Members.Count is<1 or>64||Members.Any(m=>m.CameraId==Guid.Empty||m.Channel is<1 or>256)) throw new ArgumentException("Nhóm Xem nhanh cần 1–64 kênh hợp lệ.");
  // Record equality compares all fields, so the same camera and channel with a different Substream
  // counts as distinct.
  if(Members.Distinct().Count()!=Members.Count) throw new ArgumentException("Nhóm Xem nhanh không được chứa kênh trùng lặp.");
  // Places needs a listed layout, one cell per member, no repeats, each within 0..Layout-1.
  if((Layout!=0&&!Layouts.Contains(Layout))||Places is not null&&(Layout==0||Places.Count!=Members.Count||Places.Distinct().Count()!=Places.Count||Places.Any(p=>p<0||p>=Layout)))
    throw new ArgumentException("Bố cục của nhóm không hợp lệ.");
 }
 /// <summary>Giữ bố cục cho kênh còn nguyên; kênh mới xếp vào ô trống (chưa có ⇒ bỏ bố cục nếu hết ô).</summary>
 public LiveGroup KeepLayout(LiveGroup edited)
 {
  // A group without a usable layout passes the edit through unchanged.
  if(!IsLayout) return edited;
  var places=new int?[edited.Members.Count];
  for(var i=0;i<edited.Members.Count;i++)
  {
   // A kept channel matches on CameraId and Channel only, so changing Substream keeps its cell.
   var was=Members.ToList().FindIndex(m=>m.CameraId==edited.Members[i].CameraId&&m.Channel==edited.Members[i].Channel);
   if(was>=0) places[i]=Places![was];
  }
  // Free cells are taken in ascending order. With Layout 4 and kept cells 0 and 2, two new
  // channels go to cells 1 and 3.
  var free=new Queue<int>(Enumerable.Range(0,Layout).Where(p=>!places.Contains(p)));
  // If any new channel finds no free cell, the whole layout is dropped and channels fall back to
  // positional order.
  for(var i=0;i<places.Length;i++) if(places[i]is null){if(free.Count==0)return edited with{Layout=0,Places=null};places[i]=free.Dequeue();}
  return edited with{Layout=Layout,Places=places.Select(p=>p!.Value).ToArray()};
 }
}
