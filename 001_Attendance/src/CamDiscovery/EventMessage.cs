namespace CamDiscovery;

/// <summary>One received event: when it arrived, its topic and its detail.</summary>
public record EventMessage(System.DateTimeOffset ReceivedAt, string Topic, string Detail);
