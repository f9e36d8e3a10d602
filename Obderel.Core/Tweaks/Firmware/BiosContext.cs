namespace Obderel.Core.Tweaks.Firmware;

/// <summary>Hardware-specific evidence used to select and gate curated firmware pages.</summary>
/// <param name="Cpu">Maker family parsed from the machine's processor name.</param>
/// <param name="HasDiscreteGpu">Whether any reported graphics adapter looks like a dedicated one.</param>
public sealed record BiosContext(CpuMaker Cpu, bool HasDiscreteGpu)
{
	/// <summary>
	/// Discrete if any adapter qualifies; an empty adapter list gives false.
	/// </summary>
	public static BiosContext From(Obderel.Core.Platform.IHardwareInfo hardware) => new(CpuFrom(hardware.CpuName), hardware.Gpus.Any(IsDiscrete));
	/// <summary>
	/// Every Nvidia adapter counts; AMD and Intel count only when the name matches a dedicated-card
	/// pattern, and other vendors never count.
	/// </summary>
	private static bool IsDiscrete(Obderel.Core.Platform.GpuInfo gpu) => gpu.Vendor switch
	{
		Obderel.Core.Platform.GpuVendor.Nvidia => true,
		Obderel.Core.Platform.GpuVendor.Amd => System.Text.RegularExpressions.Regex.IsMatch(gpu.Name, @"\b(RX|Pro|FirePro|Vega 56|Vega 64|VII)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
		Obderel.Core.Platform.GpuVendor.Intel => System.Text.RegularExpressions.Regex.IsMatch(gpu.Name, @"Arc(\(TM\))?\s+[AB]\d{3}", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
		_ => false,
	};
	/// <summary>
	/// AMD is checked before Intel, so a name mentioning both maps to Amd; a name with neither
	/// gives Unknown.
	/// </summary>
	public static CpuMaker CpuFrom(string cpuName) => cpuName.Contains("AMD", StringComparison.OrdinalIgnoreCase) || cpuName.Contains("Ryzen", StringComparison.OrdinalIgnoreCase) ? CpuMaker.Amd : cpuName.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? CpuMaker.Intel : CpuMaker.Unknown;
}
