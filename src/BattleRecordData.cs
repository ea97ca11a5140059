/*
 * Serializes a battle replay to and from a binary format: a header (magic value, text fields,
 * time, scene id) followed by a sequence of event logs, each a variable-length elapsed time plus
 * one encoded event. EncodeToStream and DecodeFromStream drive the per-part encoders, and ToBinary
 * and FromBinary wrap them over a MemoryStream. The header and log helpers are public, so the
 * recorder and player can write or read a record one part at a time instead of holding every event
 * in Events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommonAI.Zone;
using CommonLang.IO;
using CommonNetwork;

namespace CommonAIClient.Replay
{
    public class BattleRecordData
    {
        /// <summary>
        /// One recorded event and the milliseconds elapsed since recording began; the player
        /// dispatches the event once its clock reaches that time.
        /// </summary>
        public class EventLog
        {
            public long PassTimeMS;
            public Event EventData;
        }

        /// <summary>
        /// Magic value built from the four characters BREC; DecodeHead rejects any input whose
        /// first four bytes differ from it.
        /// </summary>
        public static readonly uint HEAD = BitConverter.ToUInt32(new byte[]{(byte)'B',(byte)'R',(byte)'E',(byte)'C'},0);

        public string Name;
        public string Desc;
        public string Title;
        public string Author;
        public DateTime Time = DateTime.Now;
        public string Version = VERSION_1_0;
        public int SceneID;
        public string ResVersion;
     
        public LinkedList<EventLog> Events = new LinkedList<EventLog>();

        public const string VERSION_1_0 = "1.0.0";

        /// <summary>
        /// The field order here must match DecodeHead exactly, since nothing in the format labels
        /// the fields.
        /// </summary>
        public static void EncodeHead(OutputStream output,BattleRecordData data)
        {
            output.PutU32(HEAD);
            output.PutUTF(data.Name);
            output.PutUTF(data.Desc);
            output.PutUTF(data.Title);
            output.PutUTF(data.Author);
            // DateTime.ToBinary keeps the kind along with the ticks, so FromBinary restores local
            // or UTC time as it was written.
            output.PutS64(data.Time.ToBinary());
            output.PutUTF(data.Version);
            output.PutS32(data.SceneID);
            output.PutUTF(data.ResVersion);
        }

        /// <summary>
        /// Returns false as soon as the magic value does not match, reading nothing further and
        /// leaving data untouched.
        /// </summary>
        public static bool DecodeHead(InputStream input,BattleRecordData data)
        {
            uint head = input.GetU32();

            if (head == HEAD)
            {
                data.Name = input.GetUTF();
                data.Desc = input.GetUTF();
                data.Title = input.GetUTF();
                data.Author = input.GetUTF();
                data.Time = DateTime.FromBinary(input.GetS64());
                data.Version = input.GetUTF();
                data.SceneID = input.GetS32();
                data.ResVersion = input.GetUTF();
                return true;
            }

            return false;
        }

        public static void EncodeLog(TemplateManager templates, OutputStream output, EventLog log)
        {
            // The event is cast to BattleMessage, so a non-null event of any other type throws
            // here; BeforeWrite is given the templates before the event is encoded.
            if (log.EventData != null)
            {
                ((BattleMessage)log.EventData).BeforeWrite(templates);
            }
            
            output.PutVS64(log.PassTimeMS);
            output.PutExt(log.EventData);
        }

        public static void DecodeLog(TemplateManager templates, InputStream input, EventLog log)
        {
            log.PassTimeMS = input.GetVS64();
            log.EventData = (Event)input.GetExtAny();
            // EndRead runs only for a non-null event, and only after it has been fully read.
            if (log.EventData != null)
            {
                ((BattleMessage)log.EventData).EndRead(templates);
            }
        }

        /// <summary>
        /// Writes the time followed by the raw bytes with no length prefix, so for DecodeLog to
        /// read it back, evt must already hold exactly one event in the encoding PutExt produces.
        /// </summary>
        public static void EncodeLog(OutputStream output,long passtime,byte[] evt)
        {
            output.PutVS64(passtime);            
            output.PutRawData(evt, 0, evt.Length);
        }


        public static void EncodeToStream(TemplateManager templates, Stream stream, BattleRecordData data)
        {
            // Uses the factory's message codec, which must be the same codec that DecodeFromStream
            // and the player read with.
            OutputStream output = new OutputStream(stream, TemplateManager.Factory.MessageCodec);
            EncodeHead(output, data);
            foreach (EventLog item in data.Events)
            {
                EncodeLog(templates, output, item);
            }
        }

        public static bool DecodeFromStream(TemplateManager templates, Stream stream, out BattleRecordData ret)
        {
            InputStream input = new InputStream(stream,TemplateManager.Factory.MessageCodec);
            ret = new BattleRecordData();
            if (DecodeHead(input, ret))
            {
                // An open MemoryStream keeps CanRead true at its end, so the loop actually stops
                // when DecodeLog throws on exhausted or malformed data; all events read before
                // that point are kept.
                while (stream.CanRead)
                {
                    try
                    {
                        EventLog log = new EventLog();
                        DecodeLog(templates, input, log);
                        ret.Events.AddLast(log);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }

                // Returns true even when no event could be read, as long as the header matched.
                return true;
            }
            else
            {
                ret = null;
                return false;
            }
        }

        public static byte[] ToBinary(TemplateManager templates, BattleRecordData data)
        {
            byte[] ret;
            using (MemoryStream output = new MemoryStream())
            {
                EncodeToStream(templates, output, data);
                // GetBuffer can be longer than the written data, so only Length bytes are copied.
                ret = new byte[output.Length];
                Array.Copy(output.GetBuffer(), ret, ret.Length);
            }
            return ret;
        }

        public static BattleRecordData FromBinary(TemplateManager templates, byte[] data)
        {
            BattleRecordData ret = null;
            using (MemoryStream input = new MemoryStream(data))
            {
                // ret comes back null when the header does not match.
                DecodeFromStream(templates, input, out ret);                
            }
            return ret;
        }

    }
}
