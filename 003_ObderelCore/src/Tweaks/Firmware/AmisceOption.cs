namespace Obderel.Core.Tweaks.Firmware;

/// <summary>One option of a firmware setting: its code, its label, and whether it is selected.</summary>
public sealed record AmisceOption(string Code, string Label, bool Selected);
