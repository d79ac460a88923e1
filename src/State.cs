/*
 * Kept as JSON in state.json; Load gives null when the file is missing or unreadable.
 */
namespace Torritia;

/// This PC's sign-in on the server, kept by this build.
internal sealed record State(string Server, string Name, double? PairedAt)
{
    public static State? Load(Paths p) => Json.Read<State>(p.StateFile);
    public void Save(Paths p) => Json.Write(p.StateFile, this);
    public static void Remove(Paths p) => Json.Delete(p.StateFile);
}
