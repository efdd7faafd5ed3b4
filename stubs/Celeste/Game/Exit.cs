// Stand-in for the host: leaving a level; its routine hands over to the overworld loader.
using System.Collections;
using System.Runtime.CompilerServices;
using Monocle;

namespace Celeste;

public class LevelExit : Scene
{
    public enum Mode { SaveAndQuit, GiveUp, Restart, GoldenBerryRestart, Completed, CompletedInterlude }

    private readonly Mode mode;
    private OverworldLoader overworldLoader;

    public LevelExit(Mode mode, Session session) => this.mode = mode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Begin()
    {
        var routine = new Entity();
        routine.Add(new Coroutine(Routine()));
        Add(routine);
    }

    /// <summary>Creates the loader, waits a frame, then sets it as the scene.</summary>
    private IEnumerator Routine()
    {
        overworldLoader = new OverworldLoader();
        yield return null;
        Engine.Scene = overworldLoader;
    }
}
