/*
 * Writes a battle record incrementally: header fields are kept in a BattleRecordData, the header
 * is encoded on the first Record call, and every Record call appends one event log to the current
 * output stream. Output defaults to a MemoryStream whose written bytes ToBinary returns, and
 * SetOut can redirect writing elsewhere. The result can be read back by
 * BattleRecordData.DecodeFromStream or BattleRecordPlayer.
 */
using System;
using System.IO;
using CommonAI.Zone;
using CommonLang.IO;

namespace CommonAIClient.Replay
{
    /// <summary>
    /// 增量录制格式
    /// HEAD(HEADER)
    /// </summary>
    public class BattleRecorder
    {      
        private OutputStream mStream;
        private MemoryStream mDefaultStream;

        private Stream mCurrentStream;

        /// <summary>
        /// Holds only header fields; its Events list is never filled, since events go straight to
        /// the stream.
        /// </summary>
        private BattleRecordData head = new BattleRecordData();

        private TemplateManager mTemplates;

        /// <summary>
        /// Header properties only take effect if set before the first Record call; once the header
        /// is written, changes no longer reach the output.
        /// </summary>
        public int SceneID {
            get
            {
                return head.SceneID;
            }
            set
            {
                head.SceneID = value;
            }
        }
        public string Name
        {
            get
            {
                return head.Name;
            }
            set
            {
                head.Name = value;
            }
        }
        public string Desc
        {
            get
            {
                return head.Desc;
            }
            set
            {
                head.Desc = value;
            }
        }
        public string Title
        {
            get
            {
                return head.Title;
            }
            set
            {
                head.Title = value;
            }
        }
        public string Author
        {
            get
            {
                return head.Author;
            }
            set
            {
                head.Author = value;
            }
        }
        public DateTime Time
        {
            get
            {
                return head.Time;
            }
            set
            {
                head.Time = value;
            }
        }
        public string ResVersion
        {
            get
            {
                return head.ResVersion;                
            }
            set
            {
                head.ResVersion = value;
            }
        }

        private bool mIsRunning = false;

        public BattleRecorder(TemplateManager templates,int sceneID,string name,MemoryStream stream)
        {
            this.mTemplates = templates;
            this.SceneID = sceneID;
            this.Name = name;
            this.Desc = "";
            this.Time = DateTime.Now;
            // With no templates, ResVersion stays null.
            this.ResVersion = templates != null ? templates.ResourceVersion : null;

            // A null stream falls back to a new MemoryStream, which becomes the buffer ToBinary
            // reads from.
            this.mDefaultStream = stream != null ? stream : new MemoryStream();
            this.mStream = new OutputStream(mDefaultStream, TemplateManager.Factory.MessageCodec);
            SetOut(mDefaultStream);             
        }
        public BattleRecorder(TemplateManager templates, int sceneID, string name)
            :this(templates,sceneID,name,new MemoryStream())
        {}
        public BattleRecorder(TemplateManager templates)
            : this(templates, 0, "", new MemoryStream())
        {}
        public BattleRecorder()
            :this(null,0,"",new MemoryStream())
        {}

        /// <summary>
        /// Redirects later writes; the header is written only once per recorder, so a stream set
        /// after the first Record receives events without a header.
        /// </summary>
        public void SetOut(Stream stream)
        {
            this.mCurrentStream = stream;
            mStream.SetStream(stream);
        }

        /// <summary>
        /// The player dispatches each event once its clock, counted from playback start, reaches
        /// passTimeMS.
        /// </summary>
        public void Record(Event evt,long passTimeMS)
        {
            if (!mIsRunning)
            {
                mIsRunning = true;
                BattleRecordData.EncodeHead(mStream, head);
            }

            BattleRecordData.EventLog e = new BattleRecordData.EventLog();
            e.PassTimeMS = passTimeMS;
            e.EventData = evt;

            BattleRecordData.EncodeLog(mTemplates, mStream, e);
        }

        /// <summary>
        /// Takes an event already encoded in PutExt's format and writes it without re-encoding.
        /// </summary>
        public void Record(byte[] evt,long passTimeMS)
        {
            if (!mIsRunning)
            {
                mIsRunning = true;
                BattleRecordData.EncodeHead(mStream, head);
            }
            BattleRecordData.EncodeLog(mStream,passTimeMS,evt);        
        }

        public byte[] ToBinary()
        {
            // Copies up to Position rather than Length, giving the bytes written so far up to the
            // current write point.
            if (mDefaultStream == mCurrentStream)
            {                
                byte[] buf = new byte[mDefaultStream.Position];                
                Array.Copy(mDefaultStream.GetBuffer(),buf,buf.Length);
                return buf;
            }
            else if(mCurrentStream is MemoryStream)
            {
                byte[] buf = new byte[mCurrentStream.Position];
                Array.Copy((mCurrentStream as MemoryStream).GetBuffer(), buf, buf.Length);
                return buf;
            }

            // Returns null for any output stream that is not a MemoryStream.
            return null;
        }        
    }
}
