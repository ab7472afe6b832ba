using System.Collections.ObjectModel;

namespace Signage.Player.DeviceSetup;

/// <summary>A read-only copy of a list, unaffected by later changes to the source.</summary>
public sealed class SnapshotList<T>(IEnumerable<T> items) : ReadOnlyCollection<T>([.. items]);
