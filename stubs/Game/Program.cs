// The start: does the host's part around the mod (the loader, the menu, the game's "Main" world and its frames).
using MapExpansions;
using UnityEngine;

HostRuntime.RegisterScene("Menu", _ => new GameObject("Menu"));
HostRuntime.RegisterScene("Main", _ => new GameObject("World"));

HostRuntime.LoadMod(typeof(Core).Assembly);
HostRuntime.LoadScene("Menu");
HostRuntime.RunFrames(10);
HostRuntime.LoadScene("Main");
HostRuntime.RunFrames(10);
HostRuntime.UnloadScene("Main");
HostRuntime.RunFrame();
return 0;
