/*
 * Base class for processors that tie named channel streams to ASIO channel packs. The constructor
 * claims each pack so that no other processor can hold it, then subscribes to the shared
 * AsioAudioManager.ProcessBuffer event, and each buffer callback is passed to the subclass's
 * ProcessSamples. Dispose releases the packs and unsubscribes. Status changes run
 * OnPreStatusChange before the new value is stored and raise StatusChanged after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DaldaRa.ManagedAsio;

namespace DaldaRa
{
    public abstract class AsioProcessor : IDisposable
    {
        #region Fields

        ProcessorStatus _status;
        InputOutputChannelPack[] _packs;
        short _bitsPerSample;
        Dictionary<string, ChannelStreamBinding> _bindingStreams;

        #endregion

        internal AsioProcessor(ChannelStreamBinding[] streams, short bitsPerSample)
        {
            _packs = ChannelStreamBinding.GetChannelPacks(streams);
            _bindingStreams = new Dictionary<string, ChannelStreamBinding>(streams.Length);
            foreach (var stream in streams)
            {
                // A duplicate Mnemonic makes Add throw here, before any pack is engaged, so a
                // failed construction leaves nothing held.
                _bindingStreams.Add(stream.Mnemonic, stream);
            }
            this._bitsPerSample = bitsPerSample;

            for (int i = 0; i < _packs.Length; i++)
            {
                // Two processors never share a channel; the first pack already engaged aborts
                // construction, and frees the packs engaged before it.
                if (_packs[i].IsEngaged)
                {
                    for (int j = 0; j < i; j++)
                        _packs[j].IsEngaged = false;
                    throw new InvalidOperationException("Channel is already engaged.");
                }
                _packs[i].IsEngaged = true;
            }

            // Subscribing only after every pack is engaged means a constructor that throws leaves
            // no handler on the static event.
            AsioAudioManager.ProcessBuffer += this.AudioManager_ProcessBuffer;
            BindingStreamsValues = streams;
            _status = ProcessorStatus.Initialized;
        }

        public Dictionary<string, ChannelStreamBinding> Streams
        {
            get { return _bindingStreams; }
        }

        public short BitsPerSample
        {
            get { return _bitsPerSample; }
        }

        public virtual ProcessorStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                // Assigning the current value is a no-op, so neither the hook nor StatusChanged
                // fires.
                if (_status == value)
                    return;
                // The hook runs while _status still holds the old value.
                OnPreStatusChange(_status, value);

                _status = value;
                OnStatusChanged();
            }
        }

        public InputOutputChannelPack[] Packs
        {
            get { return _packs; }
        }

        #region Processing

        protected bool ShouldProcessSamples
        {
            // Buffer callbacks reach ProcessSamples in every status, so subclasses can use this to
            // tell whether they should actually process.
            get { return Status == ProcessorStatus.Processing; }
        }

        /// <summary>
        /// Returns true for an empty stream array.
        /// </summary>
        private bool AreAllStreamsSeekable()
        {
            foreach (var stream in BindingStreamsValues)
            {
                if (!stream.UnderlyingStream.CanSeek)
                    return false;
            }
            return true;
        }

        protected abstract void ProcessSamples(int doubleBufferIndex, bool directProcess);

        #endregion Processing

        #region IDispoable Members

        /// <summary>
        /// Status is left unchanged. A second call only clears the flags again, and removing a
        /// handler that is not attached has no effect.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < _packs.Length; i++)
            {
                _packs[i].IsEngaged = false;
            }

            AsioAudioManager.ProcessBuffer -= this.AudioManager_ProcessBuffer;
        }

        #endregion


        void AudioManager_ProcessBuffer(int doubleBufferIndex, bool directProcess)
        {
            ProcessSamples(doubleBufferIndex, directProcess);
        }

        public event EventHandler StatusChanged;

        /// <summary>
        /// This is the same array given to the constructor, which also fills the Streams
        /// dictionary.
        /// </summary>
        protected ChannelStreamBinding[] BindingStreamsValues;

        protected virtual void OnStatusChanged()
        {
            if (StatusChanged != null)
            {
                StatusChanged(this, EventArgs.Empty);
            }
        }

        protected virtual void OnPreStatusChange(ProcessorStatus preState, ProcessorStatus nextState)
        {
            // Only the move from Initialized to Processing rewinds the streams, and only when
            // every stream can seek. If even one cannot, no stream is moved.
            if (nextState == ProcessorStatus.Processing &&
                preState == ProcessorStatus.Initialized &&
                AreAllStreamsSeekable())
            {
                foreach (var item in this.BindingStreamsValues)
                {
                    item.UnderlyingStream.Seek(item.FirstSamplePositionInStream, SeekOrigin.Begin);
                }
            }
        }
    }
}
