extern alias server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Library;
using Lidgren.Network;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ellaren.Adapt.Tests
{
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// The server's own Program.Main, run in this process on a free port with its output caught.
    /// Its boss casts only when a test sets the ability counter.
    /// </summary>
    public sealed class ServerFixture
    {
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Type Program =
            typeof(server::Ellaren.Adapt.AbilityMgr).Assembly.GetType("Ellaren.Adapt.Program");
        private readonly StringWriter text = new StringWriter();
        private readonly TextWriter output;

        public readonly int Port;

        public ServerFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            output = TextWriter.Synchronized(text);
            Console.SetOut(output);
            MethodInfo main = Program.GetMethod("Main", Static);
            new Thread(() => main.Invoke(null, new object[] { new[] { Port.ToString() } })) { IsBackground = true }.Start();
            WaitFor(() => Output.Contains("Server started"), "the server to start");
            HoldTimer();
        }

        public string Output
        {
            get { lock (output) { return text.ToString(); } }
        }

        public static object Get(string field) => Program.GetField(field, Static).GetValue(null);

        public static void Set(string field, object value) => Program.GetField(field, Static).SetValue(null, value);

        public static Dictionary<long, GameObject> GameObjects => (Dictionary<long, GameObject>)Get("gameObjects");

        public static Dictionary<long, Player> Players => (Dictionary<long, Player>)Get("connectedPlayers");

        public static Boss Boss => (Boss)GameObjects[-1];

        /// <summary>
        /// Makes the boss cast the given ability now, at (0, 0) where a place is drawn, and waits for it.
        /// </summary>
        public static void Cast(BossAbility ability)
        {
            int index = (int)Get("abilityIndex");
            Set("rng", new FixedRandom((int)ability));
            WaitFor(() =>
            {
                if ((int)Get("abilityIndex") > index) return true;
                Set("bossAbilityCounter", 1e9);
                return false;
            }, "the cast");
            HoldTimer();
        }

        /// <summary>
        /// Puts the boss's ability timer far back, so that it casts only what a test asks for.
        /// </summary>
        private static void HoldTimer()
        {
            WaitFor(() =>
            {
                if ((double)Get("bossAbilityCounter") < 0) return true;
                Set("bossAbilityCounter", -1e9);
                return false;
            }, "the timer to hold");
        }

        /// <summary>
        /// Ends a boss ability now; the server sends it before it lists it, so this waits for the list.
        /// </summary>
        public static void End(BossAbility ability)
        {
            IBossAbility cast = null;
            List<IBossAbility> casts = (List<IBossAbility>)Get("bossAbilities");
            WaitFor(() => (cast = casts.ToArray().FirstOrDefault(x => x?.Ability == ability)) != null, "the cast");
            cast.TimeRemaining = 0;
        }

        /// <summary>
        /// Waits for Rage's bullets to leave the arena, so that they hurt no later test's player.
        /// </summary>
        public static void EndRage()
        {
            Bullet[] bullets = (Bullet[])Get("bullets");
            WaitFor(() => !bullets.Any(b => b.live && b.bossOwner), "the boss's bullets to go");
        }

        public static void WaitFor(Func<bool> condition, string what, double seconds = 10)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out waiting for " + what);
                Thread.Sleep(10);
            }
        }

        private class FixedRandom : Random
        {
            private readonly int ability;

            public FixedRandom(int ability)
            {
                this.ability = ability;
            }

            public override int Next(int minValue, int maxValue) => maxValue == 5 ? ability : minValue;
        }
    }

    /// <summary>
    /// A player's connection as the client makes it: the LoginPack as the hail, then data messages.
    /// </summary>
    public sealed class TestClient : IDisposable
    {
        public readonly NetClient Net = new NetClient(new NetPeerConfiguration("vampGame"));
        public readonly long Id;
        public readonly LoginPackResponse Login = new LoginPackResponse();

        public TestClient(ServerFixture server, string name, PlayerClass playerClass = PlayerClass.MEDIC)
        {
            Net.Start();
            NetOutgoingMessage hail = Net.CreateMessage();
            hail.WriteAllProperties(new LoginPack(name, 10, 20, 30, playerClass));
            Net.Connect(new IPEndPoint(IPAddress.Loopback, server.Port), hail);
            Expect(PackType.LoginStatus, m => { m.ReadAllProperties(Login); return true; });
            Id = Login.id;
        }

        public Player Player => ServerFixture.Players[Id];

        /// <summary>
        /// Reads messages until one of the pack type passes the check, skipping all others.
        /// </summary>
        public NetIncomingMessage Expect(PackType packType, Func<NetIncomingMessage, bool> check, double seconds = 5)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < deadline)
            {
                NetIncomingMessage msg = Net.ReadMessage();
                if (msg == null)
                {
                    Thread.Sleep(1);
                }
                else if (msg.MessageType == NetIncomingMessageType.Data && (PackType)msg.ReadInt32() == packType && check(msg))
                {
                    return msg;
                }
            }

            throw new TimeoutException("no " + packType + " message came that passed the check");
        }

        public HpChange ExpectHp(long id, Func<int, bool> check, double seconds = 5)
        {
            HpChange change = new HpChange();
            Expect(PackType.HpChange, m => { m.ReadAllProperties(change); return change.id == id && check(change.hp); }, seconds);
            return change;
        }

        /// <summary>
        /// Sends the pack type as an Int32, then each value by its own type.
        /// </summary>
        public void Send(PackType packType, params object[] values)
        {
            NetOutgoingMessage msg = Net.CreateMessage();
            msg.Write((int)packType);
            foreach (object value in values)
            {
                switch (value)
                {
                    case long l: msg.Write(l); break;
                    case float f: msg.Write(f); break;
                    default: msg.Write(Convert.ToInt32(value)); break;
                }
            }
            Net.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void MoveTo(float x, float y)
        {
            Send(PackType.Сoordinates, Id, 0f, x, y);
            ServerFixture.WaitFor(() => Player.x == x && Player.y == y, "the move");
        }

        public void Dispose()
        {
            Net.Disconnect("Test over");
            ServerFixture.WaitFor(() => !ServerFixture.Players.ContainsKey(Id), "the player to leave");
        }
    }
}
