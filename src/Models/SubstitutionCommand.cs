namespace ConsoleMenu.Models;

/// <summary>
/// A token the Configuration Manager console expands inside menu item command lines. When the right-click
/// tool runs, <c>##SUB:Token##</c> is replaced with the named value of whatever was selected in the console.
/// </summary>
/// <param name="Token">The token as written in a command line, for example <c>##SUB:Name##</c>.</param>
/// <param name="Description">What the console substitutes it with.</param>
public sealed record SubstitutionCommand(string Token, string Description);

/// <summary>
/// A named set of substitution tokens, grouped the way the console context determines what is available.
/// </summary>
public sealed record SubstitutionGroup(string Panel, string Summary, IReadOnlyList<SubstitutionCommand> Commands);
