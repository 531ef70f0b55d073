/*
 * Shared base for upload tasks that holds their state and a throughput estimate. Setting State
 * stores the value and raises UploadStateChangedEvent with the task cast to IUpload, so every
 * subclass must also implement IUpload or the cast throws. UploadSpeed samples the abstract
 * UploadPercentage value to derive a rate per second.
 */
using System;
using AlsaLix.Tools;

namespace AlsaLix.NetWork.UploadCore
{
    /// <summary>
    /// 百度与 OneDrive 上传共用的状态与速度
    /// </summary>
    internal abstract class UploadTask
    {
        /// <summary> 直接赋值不触发事件, 供建立与恢复任务时用 </summary>
        protected UploadStateEnum StateValue;

        /// <summary>
        /// Time of the last speed sample; it starts at construction, and _speedDone starts at 0.
        /// </summary>
        private DateTime _speedTime = DateTime.Now;

        private float _speedDone;

        private long _speed;

        public UploadStateEnum State
        {
            get { return StateValue; }
            protected set
            {
                StateValue = value;
                UploadStateChangedEvent?.Invoke((IUpload) this, value);
            }
        }

        /// <summary>
        /// 约每秒按已传字节数更新一次
        /// </summary>
        public long UploadSpeed
        {
            get
            {
                var now = DateTime.Now;
                if ((now - _speedTime).TotalSeconds >= 1)
                {
                    // Example: if the value moves from 1000000 to 3000000 over 2 s, the rate is
                    // 1000000 per second. Reads within a second of the last sample return the
                    // cached _speed.
                    _speed = (long) ((UploadPercentage - _speedDone) / (now - _speedTime).TotalSeconds);
                    _speedTime = now;
                    _speedDone = UploadPercentage;
                }
                return _speed;
            }
        }

        public abstract float UploadPercentage { get; }

        public string Domain { get; set; }

        public string UserAgent { get; set; }

        public event UploadEventDelegate.UploadStateChanged UploadStateChangedEvent;
    }
}
