// The host's part: starts the game stand-in, loads the plug-in through the loader stand-in, and
// plays the commands read from standard input, one a line (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

Player player = World.Start();
Chainloader.Start(typeof(Secret.SecretPlugin).Assembly);
List<Piece> built = new();
for (string line; (line = Console.ReadLine()) != null;)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Reads word index as a float in the invariant culture, so "0.5" parses the same on every
    // machine. A missing word throws IndexOutOfRangeException and a malformed one FormatException;
    // the catch below takes both.
    float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
    try
    {
        switch (words.FirstOrDefault())
        {
            // A blank line splits into no words, so FirstOrDefault gives null and the line is
            // skipped.
            case null: break;
            case "build":
                built.Add(World.Build(words[1], new Vector3(Number(2), Number(3), Number(4)),
                    new Vector3(Number(5), Number(6), Number(7)), player.GetPlayerID()));
                // The game places a piece during a frame; it starts on the next one.
                Engine.Frame();
                break;
            case "aim":
                int index = int.Parse(words[1], CultureInfo.InvariantCulture);
                // Pieces are numbered from 1 in build order, and 0 clears the aim. An index
                // outside the list makes built throw ArgumentOutOfRangeException, which the catch
                // takes as an ArgumentException.
                player.m_hovering = index == 0 ? null : built[index - 1].gameObject;
                break;
            case "keys":
                // "LeftAlt+H" becomes LeftAlt and H pressed together; an unknown key name makes
                // Enum.Parse throw ArgumentException.
                Input.Press(words[1].Split('+').Select(Enum.Parse<KeyCode>).ToArray());
                Engine.Frame();
                break;
            case "use":
                Input.Press(KeyCode.E);
                Engine.Frame();
                break;
            case "wait":
                Engine.Run(Number(1));
                break;
            case "look":
                Look();
                break;
            default:
                Console.WriteLine($"Unknown command '{words[0]}': use build, aim, keys, use, wait or look.");
                break;
        }
    }
    catch (Exception exception) when (exception is FormatException or IndexOutOfRangeException or ArgumentException)
    {
        Console.WriteLine($"Cannot read '{line}': {exception.Message}");
    }
}

void Look()
{
    GameObject target = player.m_hovering;
    if (!target)
    {
        Console.WriteLine("Aiming at nothing.");
        return;
    }
    Console.WriteLine($"Hover text: {target.GetComponentInParent<Hoverable>()?.GetHoverText()}");
    foreach (Transform part in target.transform)
    {
        Quaternion turn = part.localRotation;
        // The rotation's w is the cosine of half the angle, clamped so that rounding past 1 gives
        // no NaN. For 90 degrees about y, w is about 0.7071, the angle is 2·acos(0.7071) = 90
        // degrees and the axis is (0, 0.7071, 0) / 0.7071 = (0, 1, 0).
        float angle = 2f * MathF.Acos(Math.Clamp(turn.w, -1f, 1f)), sine = MathF.Sin(angle / 2f);
        // A sine near zero means almost no turn, where the axis is undefined, so up is shown.
        Vector3 axis = sine < 1e-4f ? Vector3.up : new Vector3(turn.x / sine, turn.y / sine, turn.z / sine);
        Console.WriteLine($"{part.name}: position {part.localPosition}, turned {angle * 180f / MathF.PI:0} degrees about {axis}");
    }
}
