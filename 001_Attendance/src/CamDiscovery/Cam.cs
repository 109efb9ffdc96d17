using CaltaRio.Core;

namespace CamDiscovery;

/// <summary>
/// 녹화기에서 내보낸 카메라 목록 스냅샷.
/// </summary>
/// <param name="RecorderName">녹화기 이름.</param>
/// <param name="RecorderAddress">녹화기 IP 주소.</param>
/// <param name="ExportedAt">내보낸 시각.</param>
/// <param name="Cameras">카메라 목록. 슬롯 번호 순서대로 정렬.</param>
public sealed record RecorderExport(
    string RecorderName,
    string RecorderAddress,
    DateTime ExportedAt,
    IReadOnlyList<CameraEntry> Cameras);

/// <summary>
/// 녹화기 스냅샷을 암호화된 파일로 읽고 쓰고, 카메라 목록을 만들고 빈 슬롯에 배정한다.
/// </summary>
public static class RecorderExportFile
{
    /// <summary>파일 확장명 (마침표 포함).</summary>
    public const string FileExtension = ".cammesh-cameras";

    private const string TypeTag = "CamMesh.RecorderCameras";

    /// <summary>
    /// Deserialize passes the same ahy() value, so keep the two calls in step.
    /// </summary>
    public static byte[] Serialize(RecorderExport snapshot, string password) =>
        Devices.EncryptedJson.EncryptToJson(snapshot, password, Resources.Messages.ahy());

    public static RecorderExport Deserialize(byte[] pack, string password)
    {
        return Devices.EncryptedJson.DecryptFromJson<RecorderExport>(
            pack, password, Resources.Messages.ahy(), Resources.Messages.ahZ(), Resources.Messages.ahz());
    }

    /// <summary>
    /// 녹화기 채널 목록(없으면 검색된 카메라 목록)을 카메라 스냅샷으로 변환한다.
    /// </summary>
    public static RecorderExport Build(
        string recorderName,
        string recorderAddress,
        DateTime exportedAt,
        IReadOnlyList<Devices.CameraChannel>? remote,
        IReadOnlyList<App.Devices.DiscoveredCamera> discovered,
        IReadOnlyList<CameraConfig> credentials)
    {
        // An empty address never matches. Otherwise the first credential whose resolved address
        // matches, ignoring case, wins.
        CameraConfig? FindCredential(string address) =>
            address.Length != 0
                ? credentials.FirstOrDefault(c => App.Devices.ConnectionChoices.ResolveConnection(c).Item2
                    .Equals(address, StringComparison.OrdinalIgnoreCase))
                : null;

        // Only null selects the discovered list. An empty channel list gives an empty export.
        IEnumerable<CameraEntry> cams = remote is not null
            // 녹화기가 알려 준 채널. 주소가 없는 채널은 제외한다.
            ? remote.Where(d => d.Address.Length > 0)
                .Select(d =>
                {
                    // Maker and model come from the first discovered camera whose channel equals
                    // this slot.
                    var profile = discovered.FirstOrDefault(p => p.Channel == d.Slot);
                    var cred = FindCredential(d.Address);
                    // A user reported by the recorder wins, but the password always comes from the
                    // stored credential.
                    return new CameraEntry(d.Slot, d.Name, d.Protocol, d.Address, d.Port,
                        d.User.Length > 0 ? d.User : cred?.Username ?? Resources.Messages.aW(),
                        cred?.Password ?? Resources.Messages.aW(),
                        profile?.Manufacturer ?? Resources.Messages.aW(),
                        profile?.Model ?? Resources.Messages.aW(),
                        d.MainStream,
                        d.SubStream);
                })
            // 녹화기 채널 정보가 없으면 검색된 카메라를 채널 번호로 사용한다.
            : discovered.Where(p => p.Address.Length > 0)
                .Select(p =>
                {
                    var cred = FindCredential(p.Address);
                    return new CameraEntry(p.Channel, Resources.Messages.aW(), p.Protocol, p.Address, p.Port,
                        cred?.Username ?? Resources.Messages.aW(), cred?.Password ?? Resources.Messages.aW(),
                        p.Manufacturer, p.Model, Resources.Messages.aW(), Resources.Messages.aW());
                });
        // OrderBy is stable, so duplicate slots keep their source order. Nothing is deduplicated.
        var list = cams.OrderBy(c => c.Slot).ToArray();
        return new RecorderExport(recorderName, recorderAddress, exportedAt, list);
    }

    /// <summary>
    /// 1..<paramref name="slotCount"/> 중 사용 중이 아닌 슬롯에 카메라를 배정한다.
    /// </summary>
    public static IReadOnlyList<(CameraEntry Camera, int? Slot)> AssignSlots(
        IReadOnlyList<CameraEntry> cameras, IReadOnlySet<int> occupiedSlots, int slotCount)
    {
        // Math.Max keeps Enumerable.Range from throwing on a negative count. Example: slotCount 4
        // with occupied {2} gives free [1, 3, 4].
        return AssignSlots(cameras,
            Enumerable.Range(1, Math.Max(0, slotCount)).Where(slot => !occupiedSlots.Contains(slot)).ToArray());
    }

    /// <summary>
    /// 카메라마다 원래 슬롯이 비어 있으면 그 슬롯을, 아니면 남은 빈 슬롯 중 첫 번째를 배정한다.
    /// 빈 슬롯이 모자라면 배정 값은 null이다.
    /// </summary>
    public static IReadOnlyList<(CameraEntry Camera, int? Slot)> AssignSlots(
        IReadOnlyList<CameraEntry> cameras, IReadOnlyList<int> freeSlots)
    {
        var free = freeSlots.ToList();
        var result = new List<(CameraEntry Camera, int? Slot)>();
        foreach (var camera in cameras)
        {
            // Remove also consumes the slot, so input order matters. Cameras at slots 9 then 1
            // with free [1, 2] get 1 and 2.
            int? slot = free.Remove(camera.Slot) ? camera.Slot : null;
            if (!slot.HasValue && free.Count > 0)
            {
                slot = free[0];
                free.RemoveAt(0);
            }
            result.Add((camera, slot));
        }
        return result;
    }
}
