/*
 * Writes a short battle record to the file named by the single argument, then plays it back and
 * prints each event. HitEvent carries a unit name and damage and serializes its own fields. Three
 * events go in as objects and one goes in as bytes already encoded through the codec, each with a
 * millisecond time. Playback advances in 100 ms steps, bumping the listener's mPassTime before
 * each Update so every printed time includes the step that fired the event.
 */
using System;
using System.IO;
using CommonAI.Zone;
using CommonAIClient.Replay;
using CommonLang.IO;

namespace CommonAIClient.Replay.Example
{
    /// <summary>
    /// The example's own event: a unit hit for some damage.
    /// </summary>
    public class HitEvent : BattleMessage
    {
        public string Unit;
        public int Damage;

        /// <summary>
        /// The field order must match ReadExternal: a length-prefixed UTF-8 name, then a 4-byte
        /// little-endian damage. The codec writes the class's full name before these fields.
        /// </summary>
        public override void WriteExternal(OutputStream output)
        {
            output.PutUTF(Unit);
            output.PutS32(Damage);
        }

        /// <summary>
        /// The codec builds this object from its full class name with Activator.CreateInstance, so
        /// HitEvent needs a parameterless constructor, which it has implicitly.
        /// </summary>
        public override void ReadExternal(InputStream input)
        {
            Unit = input.GetUTF();
            Damage = input.GetS32();
        }

        public override string ToString()
        {
            return Unit + " takes " + Damage;
        }
    }

    public class Program : IBattleRecordListener
    {
        private long mPassTime;

        public void onEventHandler(Event evt)
        {
            Console.WriteLine("  at {0} ms: {1}", mPassTime, evt);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FILE.rec");
                return 2;
            }

            TemplateManager templates = new TemplateManager();
            templates.ResourceVersion = "res-1";
            // 101 and "Bridge" come back on the player as SceneID and Name, and the templates'
            // ResourceVersion comes back as ResVersion.
            BattleRecorder recorder = new BattleRecorder(templates, 101, "Bridge");
            recorder.Title = "Skirmish at the bridge";
            recorder.Author = "example";

            using (FileStream file = File.Create(args[0]))
            {
                recorder.SetOut(file);
                recorder.Record(new HitEvent() { Unit = "knight", Damage = 12 }, 0);
                recorder.Record(new HitEvent() { Unit = "archer", Damage = 30 }, 250);

                // An event encoded elsewhere, for instance received from a server, is relayed as bytes.
                MemoryStream encoded = new MemoryStream();
                // PutExt writes the full class name and then the fields, which is the same framing
                // the recorder gets from an object, so these bytes replay as a HitEvent.
                new OutputStream(encoded, TemplateManager.Factory.MessageCodec).PutExt(new HitEvent() { Unit = "dragon", Damage = 99 });
                recorder.Record(encoded.ToArray(), 600);
                recorder.Record(new HitEvent() { Unit = "knight", Damage = 7 }, 1500);
            }

            // The file is reopened only after the writing using block has disposed the first
            // stream.
            using (FileStream file = File.OpenRead(args[0]))
            using (BattleRecordPlayer player = new BattleRecordPlayer(templates, file))
            {
                Console.WriteLine("{0} (scene {1}, version {2}, resources {3}, recorded {4})",
                    player.Name, player.SceneID, player.Version, player.ResVersion, player.Time);
                Program listener = new Program();
                player.Start(listener);
                // An event fires once the summed Update time reaches its recorded time, so the
                // archer at 250 ms prints as 300 ms, on the third step.
                while (!player.IsDone)
                {
                    listener.mPassTime += 100;
                    player.Update(100);
                }
            }
            return 0;
        }
    }
}
