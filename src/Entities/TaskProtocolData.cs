/*
 * Tracks one command sent through an IDongle and the reply fragments that come back for it. run
 * arms a one-shot 8000 ms timer and writes WriteData, and each AddReadData appends a fragment and
 * restarts that timer, so the timeout counts from the latest fragment. OnResponse or
 * OnResponseSameTask stop the timer, set IsFinish and raise ResponseReceivedEvent with the
 * gathered fragments. If the timer fires first, the task passes itself to the dongle's
 * TimeOutDeleteQueueData and logs the command. _timerLock guards IsFinish and the timer between
 * these threads.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Lordario.Protocal.Interface;

namespace Lordario.Protocal.Entities
{
    public class TaskProtocolData
    {
        /// <summary>
        /// 写入数据
        /// </summary>
        public byte[] WriteData { get; set; }
        
        /// <summary>
        /// Reply fragments in arrival order; OnResponse appends the final one before raising the
        /// event.
        /// </summary>
        public List<byte[]> ReadData { get; set; }

        private Config.ProtocalLogger log = Config.ProtocalLogger.Instance;
        private System.Timers.Timer _timer = new System.Timers.Timer();
        private IDongle _dongle;
        // The timeout fires on a pool thread and replies arrive on the listener's.
        private readonly object _timerLock = new object();
        public bool IsFinish = false;

        public event EventHandler<List<byte[]>> ResponseReceivedEvent;

        public TaskProtocolData(byte[] data)
        {
            this.WriteData = data;
            this.ReadData = new List<byte[]>();
        }
        
        public void run(IDongle dongle)
        {
            try
            {
                this._dongle = dongle;
                // The timer is armed before the command is written, so a write that throws still
                // ends in a timeout.
                if (_timer == null)
                {
                    _timer = new System.Timers.Timer();
                }

                _timer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                // With AutoReset off, the timer fires at most once per arming.
                _timer.AutoReset = false;
                _timer.Interval = 8000;//ms
                _timer.Start();

                dongle.WriteData(this.WriteData);
            }
            catch (Exception)
            {

            }
        }

        private void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
            // Checking IsFinish under the lock means a timeout that loses the race to a reply does
            // nothing, since the reply has already set the flag.
            lock (_timerLock)
            if (!IsFinish)
            {
                _dongle.TimeOutDeleteQueueData(this);

                log.Error("消息超时数据 :" + BitConverter.ToString(this.WriteData).Replace("-", ""));

                this.StopTimer();

                this.IsFinish = true; 
            }
        }

        /// <summary>
        /// 添加分段回复数据
        /// </summary>
        /// <param name="readData"></param>
        public void AddReadData(byte[] readData)
        {
            if(this.ReadData == null)
            {
                this.ReadData = new List<byte[]>() ;
            }

            this.ReadData.Add(readData);

            //重启定时器
            this.RefreshTimer();
        }

        public void OnResponse(byte[] Data)
        {
            lock (_timerLock)
            {
                this.StopTimer();
                this.IsFinish = true;
            }
          
            this.ReadData.Add(Data);

            //抛出响应事件
            ResponseReceivedEvent?.Invoke(this, this.ReadData);
        }

        /// <summary>
        /// Sets the field to null after disposing, so a second call does nothing and run can build
        /// a fresh timer.
        /// </summary>
        private void StopTimer()
        {
            lock (_timerLock)
            if (_timer != null)
            {
                _timer.Elapsed -= new ElapsedEventHandler(OnTimedEvent);
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// Builds a new timer instead of restarting the old one, so each fragment gives a fresh
        /// 8000 ms window: fragments at 0 and 5000 ms move the timeout to 13000 ms.
        /// </summary>
        private void RefreshTimer()
        {
            this.StopTimer();

            _timer = new System.Timers.Timer();
            _timer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            _timer.AutoReset = false;
            _timer.Interval = 8000;//ms
            _timer.Start();
        }

        /// <summary>
        /// 标记为执行完成
        /// </summary>
        public void OnResponseSameTask()
        {
            // Adds no data of its own, so the event carries only fragments already gathered by
            // AddReadData.
            lock (_timerLock)
            {
                this.StopTimer();
                this.IsFinish = true;
            }
            //抛出响应事件
            ResponseReceivedEvent?.Invoke(this, this.ReadData);
        }
    }
}
