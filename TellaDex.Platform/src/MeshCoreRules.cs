namespace TellaDex.Platform;

// Tracks the firewall rules the mesh core creates. Construction fails if any of the expected rule names
// already exists, so RemoveCreated only deletes rules that were added afterwards.
internal sealed class MeshCoreRules
{
    private readonly dynamic policy;
    private readonly string executable;
    private readonly string[] names;

    public MeshCoreRules(object policy, string directory)
    {
        this.policy = policy;
        executable = Path.Combine(directory, "easytier-core.exe");
        // Builds ten names: two directions times four protocol names plus one executable name
        // each.
        names = new[] { "Inbound", "Outbound" }.SelectMany(direction =>
            new[] { "TCP", "UDP", "ICMP", "ALL" }.Select(protocol => $"EasyTier TellaDex-Mesh - {protocol} Protocol ({direction})")
                .Append($"EasyTier {executable} ({direction})")).ToArray();
        if (names.Any(name => Lookup(name) != null)) throw new IOException("Mesh firewall name already exists.");
    }

    /// <summary>
    /// Only the listed HResult or a FileNotFoundException counts as absent; any other lookup
    /// failure propagates, including out of the constructor.
    /// </summary>
    private object? Lookup(string name) { try { return policy.Rules[name]; } catch (Exception error) when (error.HResult == unchecked((int)0x80070002) || error is FileNotFoundException) { return null; } }

    public void RemoveCreated()
    {
        foreach (var name in names)
        {
            dynamic? rule = Lookup(name);
            // Only rules in the EasyTier group that carry a mesh rule name or point at this executable are removed;
            // a missing rule is skipped.
            if (rule == null || !string.Equals((string)rule.Grouping, "EasyTier", StringComparison.OrdinalIgnoreCase) || !(name.StartsWith("EasyTier TellaDex-Mesh - ", StringComparison.Ordinal) || string.Equals((string)rule.ApplicationName, executable, StringComparison.OrdinalIgnoreCase))) continue;
            // Removal is by name, so a rule recreated later under the same name is removed too.
            policy.Rules.Remove(name);
        }
    }
}
