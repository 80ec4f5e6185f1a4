using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Secret;
using UnityEngine;

// The stand-ins hold static state, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Secret.Tests
{
    /// <summary>
    /// The host's part in a test: a new world with the local player, the plug-in loaded through
    /// the loader stand-in, and everything written to the console.
    /// </summary>
    internal sealed class Host
    {
        private readonly StringWriter output = new();
        internal readonly Player Player;

        internal Host()
        {
            Console.SetOut(output);
            Player = World.Start();
            Chainloader.Start(typeof(SecretPlugin).Assembly);
        }

        internal string Output => output.ToString();

        /// <summary>Builds a piece (by the local player unless a builder is named) and starts it.</summary>
        internal GameObject Build(string prefab, float x, float y, float z, float width, float height, float depth,
            long? creator = null, ZDO zdo = null)
        {
            Piece piece = World.Build(prefab, new Vector3(x, y, z), new Vector3(width, height, depth),
                creator ?? Player.GetPlayerID(), zdo);
            Engine.Frame();
            return piece.gameObject;
        }

        /// <summary>A woodwall at (0, 0, 3) with its hinge added and past the command cooldown.</summary>
        internal GameObject ConvertedWall()
        {
            GameObject wall = Build("woodwall", 0, 0, 3, 2, 2, .2f);
            Press(wall, KeyCode.LeftAlt, KeyCode.H);
            Engine.Run(.25f);
            return wall;
        }

        internal static ZDO Zdo(GameObject piece) => piece.GetComponent<ZNetView>().GetZDO();

        internal static int State(GameObject piece) => Zdo(piece).GetInt("com.zenmefen.secret.state.v1");

        /// <summary>A ward of another player's around the point.</summary>
        internal static GameObject ForeignWard(float x, float z)
        {
            GameObject ward = new("guard_stone");
            ward.transform.localPosition = new Vector3(x, 0, z);
            ward.AddComponent<Piece>().m_creator = 7;
            ward.AddComponent<PrivateArea>().m_radius = 2;
            return ward;
        }

        /// <summary>Aims at the target and presses the keys together for one frame.</summary>
        internal void Press(GameObject target, params KeyCode[] keys)
        {
            Player.m_hovering = target;
            Input.Press(keys);
            Engine.Frame();
        }

        internal static Transform Part(GameObject piece, string name) =>
            piece.transform.Cast<Transform>().First(part => part.name == name);

        /// <summary>The turn of a part about the vertical axis, in degrees.</summary>
        internal static float Yaw(GameObject piece, string part = "Visual")
        {
            Quaternion turn = Part(piece, part).localRotation;
            return 2f * MathF.Atan2(turn.y, turn.w) * 180f / MathF.PI;
        }
    }
}
