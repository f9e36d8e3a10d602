/*
 * Plain enums for view-model state: pages, list filters and sort order, tweak display states,
 * tones, DNS scan phases, toast kinds, login form modes, and internal operation and outcome
 * markers. Each starts at zero with its first member, which is what an unset field holds.
 */
namespace Obderel.App.ViewModels;

public enum Page
{
	Optimize,
	Premium,
	News,
	Settings,
}

public enum StateFilter
{
	All,
	Active,
	Included,
	Locked,
	Attention,
	Compatible,
}

public enum CategoryFilter
{
	All,
	Fps,
	InputDelay,
	Network,
	Bios,
	General,
}

public enum SortOrder
{
	Recommended,
	Name,
	Status,
}

public enum TweakUiState
{
	Locked,
	Available,
	Applying,
	Reverting,
	Enabled,
	NeedsReapply,
	RestartRequired,
	Unsupported,
	NeedsSetup,
	NeedsAdmin,
	Failed,
	Partial,
	Manual,
	Unavailable,
	AlreadyOptimal,
}

public enum Tone
{
	Neutral,
	Accent,
	Success,
	Warning,
	Danger,
	Info,
}

public enum DnsScanPhase
{
	Waiting,
	Testing,
	Done,
	NoAnswer,
}

public enum ToastKind
{
	Info,
	Success,
	Error,
	Premium,
}

/// <summary>Which form the email/password area shows: sign in, create an account, or request a reset.</summary>
public enum LoginMode
{
	SignIn,
	Register,
	Reset,
}

internal enum Operation
{
	/// <summary>
	/// None means no operation is running.
	/// </summary>
	None,
	Apply,
	Revert,
	Run,
	Scan,
}

internal enum Outcome
{
	None,
	Failed,
	Partial,
}
