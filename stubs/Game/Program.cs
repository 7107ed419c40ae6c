// The stand-in game's executable: its folder is the game folder. It loads the BepInEx plug-ins, boots
// the game, and runs frames until quit or 600 simulated seconds; console commands come from standard
// input when it is redirected, one a frame once the game has loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

Chainloader.Start(AppContext.BaseDirectory);
RoR2Application.Boot();
var commands = new Queue<string>(System.Console.IsInputRedirected
    ? System.Console.In.ReadToEnd().Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0) : Enumerable.Empty<string>());
while (!RoR2.Console.quitRequested && Time.realtimeSinceStartup < 600)
{
    if (commands.Count > 0) RoR2.Console.instance.SubmitCmd(null, commands.Dequeue(), true);
    Engine.Frame();
}
