/*
 * Shared enums that classify tweaks by category, kind, risk, state and support, plus settings file
 * formats, refresh results and finding levels.
 */
namespace Obderel.Core.Tweaks;

public enum TweakCategory { Fps, InputDelay, Network, Bios, General }
public enum TweakKind { Toggle, OneShot, Advisor }
public enum TweakRisk { Safe, Caution }
/// <summary>
/// The values match the Windows service Start registry values: 2 automatic, 3 manual, 4 disabled.
/// </summary>
public enum ServiceStart { Automatic = 2, Manual = 3, Disabled = 4 }
public enum TweakState { Off, On, Drifted }
public enum SupportLevel { Supported, Partial, Unsupported, Unknown, NeedsSetup, AlreadyOptimal }

public enum SettingsFormat { ValveKeyValues, CallOfDuty, QuotedIni }
public enum RefreshStatus { AtMax, WillRaise, Raised }
public enum FindingLevel { Good, Suggestion, Info }
