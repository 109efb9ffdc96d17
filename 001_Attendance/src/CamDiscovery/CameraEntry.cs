namespace CamDiscovery;

/// <summary>
/// 녹화기 슬롯 하나에 등록된 카메라의 접속 정보 스냅샷.
/// 슬롯 번호, 프로토콜, 주소와 포트, 계정, 제조사와 모델, 메인/서브 스트림을 담는다.
/// </summary>
public sealed record CameraEntry(
    int Slot,
    string Name,
    string Protocol,
    string Address,
    int Port,
    string User,
    string Password,
    string Maker,
    string Model,
    string MainStream = "",
    string SubStream = "")
{
    /// <summary>
    /// Only slot, address and port are shown; the user and password stay out of the text.
    /// </summary>
    public override string ToString() =>
        $"{Resources.Messages.BO()}{Slot}{Resources.Messages.BD()}{Address}{Resources.Messages.fK()}{Port}";
}
