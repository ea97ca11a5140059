/*
 * Replays a battle record by calling a listener with each event once the accumulated playback time
 * reaches that event's recorded time. It reads either from a fully decoded BattleRecordData or
 * lazily from a stream, where only the header is read at construction and each event is decoded on
 * demand. Callers construct it, call Start with a listener, then call Update repeatedly with
 * elapsed milliseconds until IsDone is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommonAI.Zone;
using CommonLang.IO;

namespace CommonAIClient.Replay
{
    /// <summary>
    /// Receives each replayed event in recorded order; the event can be null if a null event was
    /// recorded.
    /// </summary>
    public interface IBattleRecordListener
    {
        void onEventHandler(Event evt);
    }

    public class BattleRecordPlayer : IDisposable
    {
        public int SceneID { get; private set; }
        public string Name { get; private set; }
        public string Desc { get; private set; }
        public DateTime Time { get; private set; }
        public string Version { get; private set; }
        public string ResVersion { get; private set; }
        public TemplateManager Templates { get; private set; }

        private IBattleRecordListener mListener;
        private BattleRecordData mData;
        /// <summary>
        /// Set only when built from BattleRecordData; it is a copy of Events that is consumed as
        /// playback advances, leaving data.Events itself unchanged.
        /// </summary>
        private Queue<BattleRecordData.EventLog> mLogs;

        private Stream mStream;
        private InputStream mInput;

        /// <summary>
        /// The next event already read but not yet due; keeping it across Update calls means a
        /// stream-backed event that was read early is not lost.
        /// </summary>
        private BattleRecordData.EventLog mWaittingEvent;
        /// <summary>
        /// Playback clock in milliseconds, compared against each log's PassTimeMS.
        /// </summary>
        private long mPassTime;

        private bool mIsDone = false;        
        private bool mIsRunning = false;
        
        /// <summary>
        /// Reads and checks the header at once, leaving the stream positioned at the first event;
        /// throws when the magic value does not match.
        /// </summary>
        public BattleRecordPlayer(TemplateManager templates,Stream data)
        {
            this.Templates = templates;   
            this.mStream = data;
            mInput = new InputStream(data, TemplateManager.Factory.MessageCodec);
            BattleRecordData head = new BattleRecordData();
            if (BattleRecordData.DecodeHead(mInput, head))
            {
                Name = head.Name;
                Desc = head.Desc;                
                Time = head.Time;
                Version = head.Version;
                SceneID = head.SceneID;
                ResVersion = head.ResVersion;
            }
            else
            {
                throw new Exception("Error - 数据不包含战报文件头 BattleRecordData.HEAD !");
            }
        }

        public BattleRecordPlayer(TemplateManager templates, BattleRecordData data)
        {
            this.Templates = templates;
            this.mData = data;
            mLogs = new Queue<BattleRecordData.EventLog>(data.Events);

            Name = data.Name;
            Desc = data.Desc;
            Time = data.Time;
            Version = data.Version;
            SceneID = data.SceneID;
            ResVersion = data.ResVersion;
        }

        public void Dispose()
        {            
            mData = null;
            mListener = null;
            Templates = null;
            mWaittingEvent = null;
            if (mLogs!=null)
            {
                mLogs.Clear();
            }            
        }

        public bool IsDone
        {
            get
            {
                return mIsDone;
            }
        }

        /// <summary>
        /// Does nothing once playback is done or while it is running, so a finished player cannot
        /// be restarted and the first listener stays in place.
        /// </summary>
        public void Start(IBattleRecordListener listener)
        {
            if (mIsDone)
                return;

            if (!mIsRunning)
            {
                this.mListener = listener;
                mIsDone = false;
                mPassTime = 0L;
                mIsRunning = true;
            }
        }

        /// <summary>
        /// Dispatches every due event in a single call. For example, with events at 10 and 50 ms
        /// and 33 ms steps, the first call (clock 33) fires the 10 ms event, and the second (clock
        /// 66) fires the 50 ms one.
        /// </summary>
        public void Update(int intervalMS)
        {
            if (!mIsRunning)
                return;

            mPassTime += intervalMS;

            while (true)
            {
                if (mWaittingEvent == null)
                {
                    mWaittingEvent = PickNextLog();
                }

                if (mWaittingEvent != null)
                {
                    // Logs are expected in nondecreasing time order; a later log with a smaller
                    // time simply fires as soon as it is reached.
                    if (mWaittingEvent.PassTimeMS <= mPassTime)
                    {
                        mListener.onEventHandler(mWaittingEvent.EventData);
                        mWaittingEvent = PickNextLog();
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    // Running out of data ends playback for good, since Start ignores a done
                    // player.
                    mIsDone = true;
                    mIsRunning = false;
                    break;
                }
            }
                         
        }

        /// <summary>
        /// Returns null at the end of the data; in stream mode any decode exception is also treated
        /// as the end.
        /// </summary>
        private BattleRecordData.EventLog PickNextLog()
        {
            if (mData!=null)
            {
                if (mLogs.Count > 0)
                {
                    return mLogs.Dequeue();
                }
            }
            else if (mStream!=null)
            {
                try
                {
                    BattleRecordData.EventLog ret = new BattleRecordData.EventLog();
                    if (mStream.CanRead)
                    {
                        BattleRecordData.DecodeLog(Templates, mInput, ret);
                        return ret;
                    }
                }
                catch (Exception)
                {
                    
                }                
            }

            return null;            
        }          
    }
}
