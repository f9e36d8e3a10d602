/*
 * Splits an AMISCE text export into lines that keep their own line endings, finds each named
 * "Setup Question" block, reads the bracketed option codes in its Options section, and moves the
 * single asterisk that marks the current choice. Edits work on a clone of the line array and
 * return new text, so a parsed instance is not modified. Import building chains these edits by
 * reparsing after each one. It then keeps only the header, the form set and form lines leading to
 * each requested question, and those questions, and checks the result by parsing it again.
 */
using System.Text.RegularExpressions;

namespace Obderel.Core.Tweaks.Firmware;

/// <summary>An AMI setup option visible in a form.</summary>
/// <param name="Code">Stable option code.</param>
/// <param name="Label">Exported option label.</param>
/// <param name="Selected">Whether the asterisk currently marks this choice.</param>
public sealed record AmisceOption(string Code, string Label, bool Selected);

/// <summary>Reads and safely edits the stable choice markers in an AMISCE text export.</summary>
public sealed class AmisceScript
{
	/// <summary>
	/// Each element is one line including its terminator, so concatenating them restores the text
	/// exactly; block and choice line indexes point into this array.
	/// </summary>
	private readonly string[] lines;
	/// <summary>
	/// At the end of input the pattern also matches an empty string, which the filter drops;
	/// "a\r\nb" yields "a\r\n" and "b".
	/// </summary>
	private AmisceScript(string text) => lines = [.. Regex.Matches(text, @"[^\r\n]*(?:\r\n|\n|\r|$)").Select(m => m.Value).Where(s => s.Length != 0)];
	public static AmisceScript Parse(string text) => new(text ?? throw new ArgumentNullException(nameof(text)));
	public string Text => string.Concat(lines);
	public IReadOnlyList<string> QuestionNames => FindBlocks().Select(b => b.Name).ToArray();
	/// <summary>
	/// Counts commented-out headers too and requires an equals sign, so it can differ from
	/// QuestionNames, which skips comment lines.
	/// </summary>
	public int QuestionHeaderCount => lines.Count(l => AnyQuestionHeader.IsMatch(l));

	/// <summary>Enumerates the ordered choices in a named form question.</summary>
	/// <returns><see langword="false"/> when absent or ambiguous.</returns>
	public bool TryGetOptions(string questionName, out IReadOnlyList<AmisceOption> options, out string error)
	{
		options = [];
		if (!TryReadChoices(questionName, out var block, out error)) return false;
		// A trailing "//" comment and surrounding spaces are cut from the label: "[1]Enabled //
		// note" gives code "1", label "Enabled".
		options = [.. block.Select(c => new AmisceOption(c.Match.Groups["code"].Value, c.Match.Groups["label"].Value.Split("//")[0].Trim(), c.Match.Groups["star"].Success))];
		return true;
	}

	/// <summary>Moves the existing default marker in one named question to the requested label.</summary>
	public bool TrySelect(string questionName, string choiceLabel, out string updatedText, out string error) => TrySelect(questionName, choiceLabel, false, out updatedText, out error);
	public bool TrySelectCode(string questionName, string code, out string updatedText, out string error) => TrySelect(questionName, code, true, out updatedText, out error);
	private bool TrySelect(string questionName, string choice, bool byCode, out string updatedText, out string error)
	{
		// Callers get the unchanged text on failure or when the choice is already selected.
		updatedText = Text; error = "";
		if (string.IsNullOrWhiteSpace(choice)) { error = "A question name and a choice are required."; return false; }
		if (!TryReadChoices(questionName, out var block, out error)) return false;
		// Single cannot throw here because TryReadBlock already required exactly one starred
		// choice.
		var current = block.Single(c => c.Match.Groups["star"].Success);
		// Codes compare ignoring case, labels compare exactly after the same comment stripping as
		// TryGetOptions.
		var matches = block.Where(c => byCode ? string.Equals(c.Match.Groups["code"].Value, choice, StringComparison.OrdinalIgnoreCase) : string.Equals(c.Match.Groups["label"].Value.Split("//")[0].Trim(), choice, StringComparison.Ordinal)).ToArray();
		if (matches.Length != 1) { error = "The requested choice is absent or ambiguous."; return false; }
		if (current.Line == matches[0].Line) return true;
		var changed = (string[])lines.Clone();
		// The star index was captured on a line trimmed only at its end, so it is still valid in
		// the untrimmed line.
		changed[current.Line] = changed[current.Line].Remove(current.Match.Groups["star"].Index, 1);
		// Match.Index is the start of the match, which for an unstarred choice is its "[", so the
		// star lands directly before it.
		changed[matches[0].Line] = changed[matches[0].Line].Insert(matches[0].Match.Index, "*");
		updatedText = string.Concat(changed);
		return true;
	}

	/// <summary>Creates a standalone changed-settings file accepted by AMISCE's import path.</summary>
	public bool TryBuildSingleQuestionImport(string questionName, string choiceLabel, out string importText, out string error) => TryBuildImport([(questionName, choiceLabel)], out importText, out error);
	/// <summary>Creates one checked import file containing exactly the requested setup questions.</summary>
	public bool TryBuildImport(IReadOnlyList<(string Name, string Choice)> choices, out string importText, out string error) => TryBuildImport(choices, false, out importText, out error);
	/// <summary>Like <see cref="TryBuildImport(IReadOnlyList{ValueTuple{string,string}},out string,out string)"/> but identifies choices by stable option code instead of label.</summary>
	public bool TryBuildImportByCode(IReadOnlyList<(string Name, string Choice)> choices, out string importText, out string error) => TryBuildImport(choices, true, out importText, out error);
	private bool TryBuildImport(IReadOnlyList<(string Name, string Choice)> choices, bool byCode, out string importText, out string error)
	{
		importText = ""; error = "";
		// Rejects an empty list or a question name given twice under ordinal comparison.
		if (choices.Count == 0 || choices.Select(c => c.Name).Distinct(StringComparer.Ordinal).Count() != choices.Count) { error = "An import needs one or more distinct questions."; return false; }
		var text = Text;
		foreach (var (questionName, choiceLabel) in choices)
		{
			// Each selection reparses the text produced by the previous one, so line indexes fit
			// the edited lines; the first failure stops and prefixes the question name.
			if (!Parse(text).TrySelect(questionName, choiceLabel, byCode, out text, out error)) { error = questionName + ": " + error; return false; }
		}
		// At least one selection succeeded, so blocks is not empty and Min below has a value.
		var edited = Parse(text);
		var blocks = edited.FindBlocks();
		var firstQuestion = blocks.Min(b => b.Start);
		var firstForm = Array.FindIndex(edited.lines, IsFormSet);
		// The header ends at whichever comes first, the first form set marker or the first
		// question.
		var first = firstForm >= 0 && firstForm < firstQuestion ? firstForm : firstQuestion;
		// A checked import needs a line beginning with HIICrc32 within that header.
		if (!edited.lines.Take(first).Any(l => l.TrimStart().StartsWith("HIICrc32", StringComparison.OrdinalIgnoreCase)))
		{ error = "The export has no HII CRC header for checked import."; return false; }
		var wanted = choices.Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
		// Keys are start lines and values exclusive end lines; sorting keeps file order, and a
		// form set shared by several requested questions maps to the same range and is written
		// once.
		var ranges = new SortedDictionary<int, int> { [0] = first };
		foreach (var block in blocks.Where(b => wanted.Contains(b.Name)))
		{
			var formSet = -1; var form = -1;
			// A later form set resets form, so a form from an earlier form set is not paired with
			// this question.
			for (int i = 0; i < block.Start; i++)
			{
				if (IsFormSet(edited.lines[i])) { formSet = i; form = -1; }
				else if (IsForm(edited.lines[i])) form = i;
			}
			// Only the form set's own lines up to its next marker or question are copied, not its
			// other questions.
			if (formSet >= 0) ranges[formSet] = NextBoundary(edited.lines, formSet + 1, block.Start);
			if (form >= 0) ranges[form] = NextBoundary(edited.lines, form + 1, block.Start);
			// The question is cut at the first form marker inside its block, dropping markers that
			// belong to what follows.
			ranges[block.Start] = NextBoundary(edited.lines, block.Start + 1, block.End);
		}
		importText = string.Concat(ranges.Select(r => string.Concat(edited.lines[r.Key..r.Value])));
		// Reparsing confirms exactly the requested names survive; otherwise importText is cleared.
		if (!Parse(importText).QuestionNames.ToHashSet(StringComparer.Ordinal).SetEquals(wanted) || Parse(importText).QuestionNames.Count != wanted.Count) { importText = ""; error = "The export could not be reduced to just the requested setup questions."; return false; }
		return true;
	}

	/// <summary>
	/// The name is empty when "Setup Question" stands alone; FindBlocks then reads it from the next
	/// line.
	/// </summary>
	private static readonly Regex Question = new(@"^\s*Setup Question\s*(?:=\s*(?<name>.*?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	private static readonly Regex Options = new(@"^\s*Options\s*(?:=|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	/// <summary>
	/// Any of these field lines ends an Options section in TryReadBlock.
	/// </summary>
	private static readonly Regex Field = new(@"^\s*(?:Value|Token|Offset|Width|BIOS Default|MFG Default|Setup Question)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	/// <summary>
	/// The label runs to the end of the line, so a line yields at most one choice.
	/// </summary>
	private static readonly Regex Choice = new(@"(?<star>\*)?\[(?<code>[0-9A-Fa-f]+)\](?<label>[^\r\n]*)", RegexOptions.Compiled);
	private static readonly Regex AnyQuestionHeader = new(@"^\s*(?://\s*)?Setup Question\s*=", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	private static readonly Regex CheckboxValue = new(@"^\s*Value\s*=\s*(?<value>\d+)\s*//\s*(?<map>.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	private static readonly Regex CheckboxLabel = new(@"(?<label>[A-Za-z][A-Za-z0-9 ]*?)\s*=\s*(?<code>\d+)", RegexOptions.Compiled);
	private static bool IsFormSet(string line) => line.Trim().Equals("// FORM SET", StringComparison.OrdinalIgnoreCase);
	private static bool IsForm(string line) => line.Trim().Equals("// FORM", StringComparison.OrdinalIgnoreCase);
	/// <summary>
	/// Returns the first form set, form or question header in [start, end), or end if none.
	/// </summary>
	private static int NextBoundary(string[] lines, int start, int end)
	{
		for (int i = start; i < end; i++)
		{
			var line = lines[i];
			if (IsFormSet(line) || IsForm(line) || Question.IsMatch(line.TrimEnd('\r', '\n'))) return i;
		}
		return end;
	}

	/// <summary>Enumerates the options of every occurrence of a question.</summary>
	public IReadOnlyList<IReadOnlyList<AmisceOption>> ReadAllCopies(string questionName) =>
		FindBlocks().Where(b => string.Equals(b.Name, questionName, StringComparison.OrdinalIgnoreCase)).Select(b =>
		{
			// Questions with a readable Options list come first; others fall back to the checkbox
			// form, whose result can be null.
			if (TryReadBlock(b, out var choices, out _)) return (IReadOnlyList<AmisceOption>)[.. choices.Select(c => new AmisceOption(c.Match.Groups["code"].Value, c.Match.Groups["label"].Value.Split("//")[0].Trim(), c.Match.Groups["star"].Success))];
			return ReadCheckbox(b);
		}).ToArray();

	/// <summary>Reads a checkbox question from its single value line and the label map commented after it.</summary>
	private IReadOnlyList<AmisceOption>? ReadCheckbox((string Name, int Start, int End) block)
	{
		// Uncommented body lines are scanned, and exactly one must be a Value line followed by a
		// label map comment.
		var values = Enumerable.Range(block.Start + 1, block.End - block.Start - 1)
			.Select(i => lines[i].TrimEnd('\r', '\n'))
			.Where(l => !l.TrimStart().StartsWith("//", StringComparison.Ordinal))
			.Select(l => CheckboxValue.Match(l))
			.Where(m => m.Success).ToArray();
		if (values.Length != 1) return null;
		var map = CheckboxLabel.Matches(values[0].Groups["map"].Value)
			.Select(m => new AmisceOption(m.Groups["code"].Value, m.Groups["label"].Value.Trim(), m.Groups["code"].Value == values[0].Groups["value"].Value)).ToArray();
		// Needs two or more labels, distinct codes and exactly one code equal to the value; value
		// 1 with "Disabled = 0, Enabled = 1" selects Enabled.
		return map.Length >= 2 && map.Count(o => o.Selected) == 1 && map.DistinctBy(o => o.Code).Count() == map.Length ? map : null;
	}
	private bool TryReadChoices(string questionName, out IReadOnlyList<(int Line, Match Match)> choices, out string error)
	{
		choices = []; error = "";
		if (string.IsNullOrWhiteSpace(questionName)) { error = "A question name is required."; return false; }
		// Names match ordinally here, while ReadAllCopies ignores case.
		var blocks = FindBlocks().Where(b => string.Equals(b.Name, questionName, StringComparison.Ordinal)).ToArray();
		if (blocks.Length != 1) { error = blocks.Length == 0 ? "The question is absent from this export." : "The question name occurs more than once."; return false; }
		return TryReadBlock(blocks[0], out choices, out error);
	}

	private bool TryReadBlock((string Name, int Start, int End) block, out IReadOnlyList<(int Line, Match Match)> choices, out string error)
	{
		choices = []; error = "";
		var found = new List<(int Line, Match Match)>();
		bool inOptions = false;
		for (int i = block.Start + 1; i < block.End; i++)
		{
			var line = lines[i].TrimEnd('\r', '\n');
			// Comment lines neither toggle the Options section nor contribute choices.
			if (line.TrimStart().StartsWith("//", StringComparison.Ordinal)) continue;
			if (Options.IsMatch(line)) inOptions = true;
			else if (Field.IsMatch(line)) inOptions = false;
			if (!inOptions) continue;
			var match = Choice.Match(line);
			if (match.Success) found.Add((i, match));
		}
		// Rejects no choices, zero or several starred choices, or a code repeated ignoring case.
		if (found.Count == 0 || found.Count(c => c.Match.Groups["star"].Success) != 1 || found.GroupBy(c => c.Match.Groups["code"].Value, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) { error = "The export does not identify exactly one selected choice or has duplicate option codes."; return false; }
		choices = found;
		return true;
	}

	private IReadOnlyList<(string Name, int Start, int End)> FindBlocks()
	{
		var starts = new List<(string Name, int Line)>();
		for (int i = 0; i < lines.Length; i++)
		{
			var line = lines[i].TrimEnd('\r', '\n');
			if (line.TrimStart().StartsWith("//", StringComparison.Ordinal)) continue;
			var match = Question.Match(line);
			if (!match.Success) continue;
			var name = match.Groups["name"].Value;
			// A following line such as "= Boot Mode" supplies a missing name; headers that stay
			// nameless start no block.
			if (name.Length == 0 && i + 1 < lines.Length) { var next = lines[i + 1].Trim(); if (next.StartsWith('=') && next.Length > 1) name = next[1..].Trim(); }
			if (name.Length > 0) starts.Add((name, i));
		}
		// Each block runs from its header to the next named header, or to the last line.
		return [.. starts.Select((b, i) => (b.Name, b.Line, i + 1 < starts.Count ? starts[i + 1].Line : lines.Length))];
	}
}
