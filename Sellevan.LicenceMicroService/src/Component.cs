/// <summary>
/// Holds six settable string properties; instances are collected in
/// ProductWebComponents.ComponentList and serialized with it.
/// </summary>
public class Component
{
    public string Id { get; set; }

    public string ButtonName { get; set; }

    public string SummaryInfo { get; set; }

    public string InstanceId { get; set; }

    public string Name { get; set; }

    public string Url { get; set; }
}
