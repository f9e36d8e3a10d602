/*
 * Defines reversible tweak actions: one points every network adapter's DNS servers at one list,
 * and three write a single 32-bit NVIDIA driver setting at global, named-profile or per-executable
 * scope. Each follows one cycle: Capture saves the current value as JSON, Apply writes the target,
 * and Revert reads that saved JSON back and restores it. IsApplied and Preview compare the live
 * state with the target. The NVIDIA actions do nothing when no driver is available, and a missing
 * saved value makes Revert restore the driver default instead of writing a number.
 */
using System.Text.Json.Nodes;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// Points the DNS servers of every connected adapter at one provider (or back to "automatic").
/// </summary>
public sealed record SetDnsServers(string ProviderName, string[] Servers) : TweakAction
{
	public override string Key => "dns";

	/// <summary>
	/// Snapshot entry per adapter; an empty Servers array stands for an adapter with no static
	/// servers, which Show labels as automatic.
	/// </summary>
	private sealed record AdapterState(string SettingId, string[] Servers);

	/// <summary>
	/// Every adapter returned is recorded, so Revert can later restore each one individually.
	/// </summary>
	public override JsonNode Capture(SystemContext s) => Snap(s.Dns.GetAdapters()
		.Select(a => new AdapterState(a.SettingId, a.StaticServers)).ToArray());

	public override void Apply(SystemContext s)
	{
		foreach (AdapterDns adapter in s.Dns.GetAdapters())
		{
			// The same list goes to every adapter; nothing here catches a failure, so an exception
			// stops the loop with earlier adapters already changed.
			s.Dns.SetServers(adapter.SettingId, Servers);
		}
	}

	public override void Revert(SystemContext s, JsonNode snapshot)
	{
		foreach (AdapterState old in Read<AdapterState[]>(snapshot) ?? [])
		{
			try
			{
				// An empty saved list is passed as null rather than as an empty array when
				// restoring that adapter.
				s.Dns.SetServers(old.SettingId, old.Servers.Length == 0 ? null : old.Servers);
			}
			catch (InvalidOperationException)
			{
				// The adapter is no longer present - nothing to revert on that card.
			}
		}
	}

	public override bool IsApplied(SystemContext s) =>
		s.Dns.GetAdapters().All(a => a.StaticServers.AsSpan().SequenceEqual(Servers));

	public override ChangePreview Preview(SystemContext s) => new(
		"DNS servers",
		Describe(s.Dns.GetAdapters().Select(a => (a.Description, a.StaticServers))),
		Target, IsApplied(s));

	/// <summary>The honest diff for a scan: what each adapter held before vs what it holds now.</summary>
	public ChangePreview BeforeAfter(SystemContext s, JsonNode snapshot)
	{
		// Key off the setting id (the caller may hand us duplicate cards for one adapter); keep the
		// first description for a SettingId.
		Dictionary<string, string> names = s.Dns.GetAdapters()
			.DistinctBy(a => a.SettingId, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(a => a.SettingId, a => a.Description, StringComparer.OrdinalIgnoreCase);

		// Snapshot adapters whose setting id is no longer present fall back to the label
		// "Adapter".
		IEnumerable<(string, string[])> was = (Read<AdapterState[]>(snapshot) ?? [])
			.Select(a => (names.GetValueOrDefault(a.SettingId) ?? "Adapter", a.Servers));

		// The before text comes only from the snapshot, while the applied flag reflects the
		// adapters as they are now.
		return new ChangePreview("DNS servers", Describe(was), Target, IsApplied(s));
	}

	private string Target => $"{ProviderName} · {string.Join(", ", Servers)}";

	/// <summary>"Automatic (from your router)", one answer for the whole machine, or "Label: value; ...".</summary>
	public static string Describe(IEnumerable<(string Label, string[] Servers)> adapters)
	{
		List<(string Label, string[] Servers)> list = adapters.ToList();

		if (list.Count == 0)
		{
			return "(no connected adapters)";
		}

		List<string> distinct = list.Select(a => Show(a.Servers)).Distinct().ToList();

		return distinct.Count == 1
			? distinct[0]
			: string.Join("; ", list.Select(a => $"{a.Label}: {Show(a.Servers)}"));
	}

	internal static string Show(string[] servers) =>
		servers.Length == 0 ? "Automatic (from your router)" : string.Join(", ", servers);
}

/// <summary>Sets (or restores) a global NVIDIA driver setting that holds a single 32-bit value.</summary>
public sealed record SetNvidiaGlobal(string Label, uint SettingId, uint Value) : TweakAction
{
	/// <summary>
	/// The id is written as eight uppercase hex digits, so SettingId 255 gives "nvidia:000000FF".
	/// </summary>
	public override string Key => $"nvidia:{SettingId:X8}";

	/// <summary>
	/// With no driver the snapshot is null, which Revert never reads because it returns early in
	/// that case.
	/// </summary>
	public override JsonNode? Capture(SystemContext s) =>
		s.Nvidia.IsAvailable ? Snap(s.Nvidia.GetGlobal(SettingId)) : null;

	public override void Apply(SystemContext s)
	{
		if (s.Nvidia.IsAvailable)
		{
			s.Nvidia.SetGlobal(SettingId, Value);
		}
	}

	public override void Revert(SystemContext s, JsonNode? snapshot)
	{
		if (!s.Nvidia.IsAvailable)
		{
			return;
		}

		uint? was = Read<uint?>(snapshot);

		// A null saved value means the setting had no value of its own at capture, so the default
		// is restored instead of a number being written.
		if (was is { } value)
		{
			s.Nvidia.SetGlobal(SettingId, value);
		}
		else
		{
			s.Nvidia.RestoreGlobalDefault(SettingId);
		}
	}

	/// <summary>
	/// Without a driver the action counts as applied, so it is never reported as pending; Preview
	/// returns true for the same case.
	/// </summary>
	public override bool IsApplied(SystemContext s) =>
		!s.Nvidia.IsAvailable || s.Nvidia.GetGlobal(SettingId) == Value;

	public override ChangePreview Preview(SystemContext s)
	{
		if (!s.Nvidia.IsAvailable)
		{
			return new ChangePreview("NVIDIA: " + Label, "(no NVIDIA driver)", Value.ToString(), true);
		}

		uint? now = s.Nvidia.GetGlobal(SettingId);

		return new ChangePreview("NVIDIA: " + Label, now?.ToString() ?? "(driver default)", Value.ToString(), now == Value);
	}
}

/// <summary>Sets (or restores) an NVIDIA setting inside a named driver profile (e.g. "Base Profile").</summary>
public sealed record SetNvidiaProfile(string Label, string Profile, uint SettingId, uint Value) : TweakAction
{
	/// <summary>
	/// The profile name is kept as given in the key, unlike the executable name in
	/// SetNvidiaAppSetting.
	/// </summary>
	public override string Key => $"nvidia:{Profile}:{SettingId:X8}";

	public override JsonNode? Capture(SystemContext s) =>
		s.Nvidia.IsAvailable ? Snap(s.Nvidia.GetProfile(Profile, SettingId)) : null;

	public override void Apply(SystemContext s)
	{
		if (s.Nvidia.IsAvailable)
		{
			s.Nvidia.SetProfile(Profile, SettingId, Value);
		}
	}

	public override void Revert(SystemContext s, JsonNode? snapshot)
	{
		if (!s.Nvidia.IsAvailable)
		{
			return;
		}

		uint? was = Read<uint?>(snapshot);

		if (was is { } value)
		{
			s.Nvidia.SetProfile(Profile, SettingId, value);
		}
		else
		{
			s.Nvidia.RestoreProfileDefault(Profile, SettingId);
		}
	}

	public override bool IsApplied(SystemContext s) =>
		!s.Nvidia.IsAvailable || s.Nvidia.GetProfile(Profile, SettingId) == Value;

	public override ChangePreview Preview(SystemContext s)
	{
		if (!s.Nvidia.IsAvailable)
		{
			return new ChangePreview($"NVIDIA {Profile}: {Label}", "(no NVIDIA driver)", Value.ToString(), true);
		}

		uint? now = s.Nvidia.GetProfile(Profile, SettingId);

		return new ChangePreview($"NVIDIA {Profile}: {Label}", now?.ToString() ?? "(driver default)", Value.ToString(), now == Value);
	}
}

/// <summary>Sets (or restores) a setting in the profile bound to a game/app executable.</summary>
public sealed record SetNvidiaAppSetting(string Label, string Exe, uint SettingId, uint Value) : TweakAction
{
	/// <summary>
	/// Uppercasing makes "Game.exe" and "GAME.EXE" produce the same key.
	/// </summary>
	public override string Key => $"nvidia-app:{Exe.ToUpperInvariant()}:{SettingId:X8}";

	public override JsonNode? Capture(SystemContext s) =>
		s.Nvidia.IsAvailable ? Snap(s.Nvidia.GetApp(Exe, SettingId)) : null;

	public override void Apply(SystemContext s)
	{
		if (s.Nvidia.IsAvailable)
		{
			s.Nvidia.SetApp(Exe, SettingId, Value);
		}
	}

	public override void Revert(SystemContext s, JsonNode? snapshot)
	{
		if (!s.Nvidia.IsAvailable)
		{
			return;
		}

		uint? was = Read<uint?>(snapshot);

		if (was is { } value)
		{
			s.Nvidia.SetApp(Exe, SettingId, value);
		}
		else
		{
			s.Nvidia.RestoreAppDefault(Exe, SettingId);
		}
	}

	public override bool IsApplied(SystemContext s) =>
		!s.Nvidia.IsAvailable || s.Nvidia.GetApp(Exe, SettingId) == Value;

	public override ChangePreview Preview(SystemContext s)
	{
		if (!s.Nvidia.IsAvailable)
		{
			return new ChangePreview($"NVIDIA {Exe}: {Label}", "(no NVIDIA driver)", Value.ToString(), true);
		}

		uint? now = s.Nvidia.GetApp(Exe, SettingId);

		// A null read is shown as the driver default, which here also covers an executable with no
		// profile.
		return new ChangePreview($"NVIDIA {Exe}: {Label}", now?.ToString() ?? "(driver default / no profile)", Value.ToString(), now == Value);
	}
}
