using CommunityToolkit.Mvvm.ComponentModel;
using Obderel.Core.Tweaks;

namespace Obderel.App.ViewModels;

/// <summary>One setting's choices, with the one already on the PC pre-selected.</summary>
public sealed class OptionViewModel : ObservableObject
{
    private readonly TweakCardViewModel _owner;

    /// <param name="selected">The value already on the PC, if the server knows it.</param>
    public OptionViewModel(TweakCardViewModel owner, TweakOption option, string? selected)
    {
        _owner = owner;
        Option = option;
        // A selected value matching no choice leaves nothing marked, and Selected then reports the
        // option's default.
        Choices = option.Choices.Select(c => new ChoiceViewModel(this, c, c.Value == selected)).ToList();
    }

    public TweakOption Option { get; }
    public IReadOnlyList<ChoiceViewModel> Choices { get; }

    /// <summary>Falls back to the default rather than to nothing if none is marked.</summary>
    public string Selected => Choices.FirstOrDefault(c => c.IsSelected)?.Choice.Value ?? Option.Default;

    public TweakCardViewModel Owner => _owner;

    internal void OnChoiceChanged(ChoiceViewModel chosen)
    {
        // Clears the other choices by hand so exactly one stays on. Clearing a choice raises no
        // callback, so this does not loop.
        foreach (var c in Choices.Where(c => c != chosen)) c.IsSelected = false;
        _owner.OnOptionsChanged();
    }
}

/// <summary>
/// One radio dot. Only meaningful inside its option's group: two options can offer
/// the same value, so the group has to be part of the control's identity.
/// </summary>
public sealed partial class ChoiceViewModel : ObservableObject
{
    private readonly OptionViewModel _owner;

    public ChoiceViewModel(OptionViewModel owner, TweakChoice choice, bool selected)
    {
        _owner = owner;
        Choice = choice;
        _isSelected = selected;
    }

    public TweakChoice Choice { get; }

    /// <summary>
    /// Option key and tweak id together, so two cards offering the same option key don't share one
    /// radio group.
    /// </summary>
    public string GroupName => _owner.Option.Key + _owner.Owner.Definition.Id;

    [ObservableProperty] private bool _isSelected;

    partial void OnIsSelectedChanged(bool value)
    {
        // Only a choice turning on is reported; the others turning off here stay silent.
        if (value) _owner.OnChoiceChanged(this);
    }
}
