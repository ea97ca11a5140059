/*
 * xUnit tests for the replay library. They cover round trips through BattleRecordData.ToBinary and
 * FromBinary, BattleRecorder output to memory and to a file, and BattleRecordPlayer timing on data
 * and on a stream. Sample builds three Hit events at 10, 1500 and 1500 ms, and the last one has a
 * null target. The Describe helpers flatten a record to a string such as
 * "10,1500,1500|5orc,7elf,1", so one Equal checks times, order and payloads together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonAI.Zone;
using CommonAIClient.Replay;
using CommonLang.IO;
using Xunit;

namespace CommonAIClient.Replay.Tests
{
    public class Hit : BattleMessage
    {
        public int Damage;
        public string Target;

        /// <summary>
        /// The codec's ReadExt creates instances through Activator.CreateInstance, so this
        /// constructor must stay.
        /// </summary>
        public Hit()
        {
        }

        public Hit(int damage, string target)
        {
            this.Damage = damage;
            this.Target = target;
        }

        public override void WriteExternal(OutputStream output)
        {
            // Target goes out as its length plus one, with 0 for null, so GetUTF reads a null
            // target back as null.
            output.PutS32(Damage);
            output.PutUTF(Target);
        }

        public override void ReadExternal(InputStream input)
        {
            Damage = input.GetS32();
            Target = input.GetUTF();
        }
    }

    /// <summary>
    /// Collects events in the order the player fires them.
    /// </summary>
    public class Listener : IBattleRecordListener
    {
        public List<Event> Events = new List<Event>();

        public void onEventHandler(Event evt)
        {
            Events.Add(evt);
        }
    }

    public class ReplayTests
    {
        /// <summary>
        /// Headers written by the recorder are expected to carry this "r7" as ResVersion.
        /// </summary>
        private TemplateManager mTemplates = new TemplateManager() { ResourceVersion = "r7" };

        private static BattleRecordData Sample()
        {
            BattleRecordData data = new BattleRecordData() { Name = "arena", SceneID = 9 };
            data.Events.AddLast(new BattleRecordData.EventLog() { PassTimeMS = 10, EventData = new Hit(5, "orc") });
            data.Events.AddLast(new BattleRecordData.EventLog() { PassTimeMS = 1500, EventData = new Hit(7, "elf") });
            data.Events.AddLast(new BattleRecordData.EventLog() { PassTimeMS = 1500, EventData = new Hit(1, null) });
            return data;
        }

        private static string Describe(IEnumerable<Event> events)
        {
            // Concatenating a null Target adds nothing, so Hit(1, null) shows as "1". A null event
            // shows as "null".
            return string.Join(",", events.Select(e => e == null ? "null" : ((Hit)e).Damage + ((Hit)e).Target));
        }

        private static string Describe(BattleRecordData data)
        {
            return string.Join(",", data.Events.Select(l => l.PassTimeMS)) + "|" + Describe(data.Events.Select(l => l.EventData));
        }

        [Fact]
        public void SaveAndLoadKeepsHeaderAndEvents()
        {
            BattleRecordData data = Sample();
            data.Desc = "desc";
            data.Title = "标题";
            data.Author = "me";
            data.Time = new DateTime(2026, 5, 4, 3, 2, 1, DateTimeKind.Utc);
            data.Version = "2.0";
            data.ResVersion = "r7";

            BattleRecordData read = BattleRecordData.FromBinary(mTemplates, BattleRecordData.ToBinary(mTemplates, data));

            // Kind is compared on its own because DateTime equality looks only at ticks.
            Assert.Equal(new object[] { "arena", "desc", "标题", "me", data.Time, DateTimeKind.Utc, "2.0", 9, "r7" },
                new object[] { read.Name, read.Desc, read.Title, read.Author, read.Time, read.Time.Kind, read.Version, read.SceneID, read.ResVersion });
            Assert.Equal("10,1500,1500|5orc,7elf,1", Describe(read));
            // Five arbitrary bytes are expected to give null rather than an exception.
            Assert.Null(BattleRecordData.FromBinary(mTemplates, new byte[] { 1, 2, 3, 4, 5 }));
        }

        [Fact]
        public void NullEventKeepsItsSlot()
        {
            BattleRecordData data = Sample();
            // Nulls the second event's payload. Its 1500 ms slot is expected to survive the round
            // trip.
            data.Events.First.Next.Value.EventData = null;

            Assert.Equal("10,1500,1500|5orc,null,1", Describe(BattleRecordData.FromBinary(mTemplates, BattleRecordData.ToBinary(mTemplates, data))));
        }

        [Fact]
        public void RecorderRecordsEventsAndHeader()
        {
            // A recorder with no events and no output stream is expected to give an empty array,
            // not null.
            Assert.Empty(new BattleRecorder(mTemplates).ToBinary());

            BattleRecorder recorder = new BattleRecorder(mTemplates, 3, "duel") { Title = "t", Author = "a" };
            recorder.Record(new Hit(4, "x"), 0);
            recorder.Record(new Hit(6, "y"), 200);

            BattleRecordData read = BattleRecordData.FromBinary(mTemplates, recorder.ToBinary());
            Assert.Equal("duel/t/a/3/r7", string.Join("/", read.Name, read.Title, read.Author, read.SceneID, read.ResVersion));
            Assert.Equal("0,200|4x,6y", Describe(read));
        }

        [Fact]
        public void RecorderRelaysPreEncodedEvents()
        {
            MemoryStream encoded = new MemoryStream();
            new OutputStream(encoded, TemplateManager.Factory.MessageCodec).PutExt(new Hit(8, "relayed"));

            BattleRecorder recorder = new BattleRecorder(mTemplates);
            recorder.Record(new Hit(1, "a"), 5);
            // The raw bytes are expected to land between the two object events and decode as the
            // Hit whose class name they carry.
            recorder.Record(encoded.ToArray(), 70);
            recorder.Record(new Hit(2, "b"), 90);

            Assert.Equal("5,70,90|1a,8relayed,2b", Describe(BattleRecordData.FromBinary(mTemplates, recorder.ToBinary())));
        }

        [Fact]
        public void RecorderWritesWholeRecordToFile()
        {
            string path = Path.GetTempFileName();
            try
            {
                BattleRecorder recorder = new BattleRecorder(mTemplates, 1, "file");
                using (FileStream file = File.Create(path))
                {
                    recorder.SetOut(file);
                    recorder.Record(new Hit(3, "z"), 40);
                    // Once SetOut is used, ToBinary returns null. The header and event are read
                    // back from the file after the stream is disposed.
                    Assert.Null(recorder.ToBinary());
                }

                BattleRecordData read = BattleRecordData.FromBinary(mTemplates, File.ReadAllBytes(path));
                Assert.Equal("file", read.Name);
                Assert.Equal("40|3z", Describe(read));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void PlayerFiresDecodedEventsAtTheirTime()
        {
            BattleRecordPlayer player = new BattleRecordPlayer(mTemplates, Sample());
            Listener listener = new Listener();
            player.Start(listener);

            // Time is cumulative. After 9 ms nothing has fired, at 10 ms the orc fires, at 1499 ms
            // nothing new has fired, and at 1500 ms both later events fire in record order.
            player.Update(9);
            Assert.Empty(listener.Events);
            player.Update(1);
            Assert.Equal("5orc", Describe(listener.Events));
            player.Update(1489);
            Assert.Equal("5orc", Describe(listener.Events));
            player.Update(1);
            Assert.Equal("5orc,7elf,1", Describe(listener.Events));
            Assert.True(player.IsDone);

            // Starting a finished player again is expected to fire nothing more, so the count
            // stays at 3.
            player.Start(listener);
            player.Update(5000);
            Assert.Equal(3, listener.Events.Count);
            Assert.True(player.IsDone);
        }

        [Fact]
        public void PlayerStartRules()
        {
            BattleRecordPlayer player = new BattleRecordPlayer(mTemplates, Sample());
            Listener first = new Listener();
            Listener second = new Listener();

            // Update before Start fires nothing, and the second Start is expected not to replace
            // the first listener.
            player.Update(100);
            player.Start(first);
            player.Start(second);
            player.Update(10);

            Assert.Equal("5orc", Describe(first.Events));
            Assert.Empty(second.Events);
        }

        [Fact]
        public void PlayerReadsStream()
        {
            BattleRecordData data = Sample();
            data.Desc = "d";
            data.ResVersion = "r7";
            MemoryStream stream = new MemoryStream(BattleRecordData.ToBinary(mTemplates, data));

            BattleRecordPlayer player = new BattleRecordPlayer(mTemplates, stream);
            // Version comes back as "1.0.0" when it is left unset, and the default Time
            // round-trips unchanged.
            Assert.Equal("arena/d/9/1.0.0/r7/" + data.Time, string.Join("/", player.Name, player.Desc, player.SceneID, player.Version, player.ResVersion, player.Time));

            Listener listener = new Listener();
            player.Start(listener);
            player.Update(100);
            Assert.Equal("5orc", Describe(listener.Events));
            player.Update(1400);
            Assert.Equal("5orc,7elf,1", Describe(listener.Events));
            Assert.True(player.IsDone);

            // The stream constructor throws on four zero bytes, while FromBinary returns null for
            // bad input.
            Assert.ThrowsAny<Exception>(() => new BattleRecordPlayer(mTemplates, new MemoryStream(new byte[] { 0, 0, 0, 0 })));
        }

        [Fact]
        public void RecordCutMidEventKeepsEventsBeforeTheCut()
        {
            byte[] bytes = BattleRecordData.ToBinary(mTemplates, Sample());
            // Dropping the last 3 bytes cuts into the final event. Both the data path and the
            // stream player are expected to keep the two events before the cut.
            byte[] cut = bytes.Take(bytes.Length - 3).ToArray();

            Assert.Equal("10,1500|5orc,7elf", Describe(BattleRecordData.FromBinary(mTemplates, cut)));

            BattleRecordPlayer player = new BattleRecordPlayer(mTemplates, new MemoryStream(cut));
            Listener listener = new Listener();
            player.Start(listener);
            player.Update(2000);
            Assert.Equal("5orc,7elf", Describe(listener.Events));
            Assert.True(player.IsDone);
        }
    }
}
