/*
 * Holds a device name with its named spec values and hardware lists.
 */
namespace ObvoLia.App.Services;

public sealed record DeviceSpecs(
    Dictionary<string, string> Specs,
    Dictionary<string, List<string>> Hw,
    string Name);
