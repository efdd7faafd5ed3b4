// Stand-in for the host: the audio library's event handle, passed to mod menus and not used.
namespace FMOD.Studio;

public class EventInstance { }
