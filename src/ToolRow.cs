/*
 * Holds one missing-tool row: its title, note, command and button text.
 */
namespace Torritia;

public sealed record ToolRow(string Title, string Note, string Cmd, string Button);
