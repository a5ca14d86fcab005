/*
 * Plays audio through an ASIO sound card by attaching a native output processor to the base
 * player's output buffer stream. Status changes from the base player are mirrored onto that
 * processor, and a processor is rebuilt whenever playback starts from Stopped. When a stream
 * loads, a halving filter is added to the input chain if the output format is 96000 Hz, and any
 * rate other than 48000 or 96000 is rejected. A volume filter in the output chain takes device
 * volume changes. Playback speed is fixed at 1.0.
 */
namespace DaldaRa {
	using System;
	using System.ComponentModel;
	using DaldaRa.ManagedAsio;

	/// <summary>
	/// 播放器。以低延迟输出到asio soundcard。
	/// </summary>
	public class AsioPlayer : Player {
		/// <summary>
		/// 以低延迟输出到Asio声卡。
		/// </summary>
		/// <param name="bufferFillBlockSize">缓冲的规格。</param>
		/// <param name="bufferFillBlockCount"></param>
		/// <param name="leftChannelNumber">左声道，从0开始</param>
		/// <param name="rightChannelNumber">右声道，从0开始</param>
		/// <param name="eventSynchronizer">用于跨线程操作的ISynchronizeInvoke</param>
		public AsioPlayer(Int32 bufferFillBlockSize, Int32 bufferFillBlockCount,
						Int32 leftChannelNumber, Int32 rightChannelNumber,
						ISynchronizeInvoke eventSynchronizer)
			: this(bufferFillBlockSize, bufferFillBlockCount,
				new AsioChannel(leftChannelNumber, rightChannelNumber, false),
				eventSynchronizer) {
		}

		/// <summary>
		/// 以低延迟输出到Asio声卡。
		/// </summary>
		/// <param name="bufferFillBlockSize">缓冲的规格。</param>
		/// <param name="bufferFillBlockCount"></param>
		/// <param name="leftChannelNumber">左声道，从0开始</param>
		/// <param name="rightChannelNumber">右声道，从0开始</param>
		public AsioPlayer(Int32 bufferFillBlockSize, Int32 bufferFillBlockCount,
						Int32 leftChannelNumber, Int32 rightChannelNumber)
			: this(bufferFillBlockSize, bufferFillBlockCount,
				new AsioChannel(leftChannelNumber, rightChannelNumber, false),
				null) {
		}

		/// <summary>
		/// 以低延迟输出到Asio声卡。
		/// </summary>
		/// <param name="bufferFillBlockSize">缓冲的规格。</param>
		/// <param name="bufferFillBlockCount"></param>
		/// <param name="channel">输出频道</param>
		public AsioPlayer(Int32 bufferFillBlockSize, Int32 bufferFillBlockCount, AsioChannel channel)
			: this(bufferFillBlockSize, bufferFillBlockCount, channel, null) {
		}

		private AsioOutputProcessor _outputProcessor;
		private readonly SampleRateHalferFilter _sampleHalferFilter = new SampleRateHalferFilter(); //the filter halfing the sample rate
		private readonly IVolumeable _volumeFilter = new VolumeFilter();

		/// <summary>
		/// 以低延迟输出到Asio声卡。
		/// </summary>
		/// <param name="bufferFillBlockSize">缓冲的规格。</param>
		/// <param name="bufferFillBlockCount"></param>
		/// <param name="channel">输出频道</param>
		/// <param name="eventSynchronizer">用于跨线程操作的ISynchronizeInvoke</param>
		public AsioPlayer(Int32 bufferFillBlockSize, Int32 bufferFillBlockCount,
						AsioChannel channel, ISynchronizeInvoke eventSynchronizer)
			: base(bufferFillBlockSize, bufferFillBlockCount, channel, eventSynchronizer) {

			this.AntiAliaseSampleLength = 14400;
			// Data is processed in blocks the size of one ASIO buffer half, so each processing
			// step matches one card buffer swap.
			this.ProcessDataSampleCount = AsioAudioManager.SamplesInEachBufferHalf;

			// Volume is applied in software by this filter on the output chain;
			// DeviceVolumeUpdated feeds it the factor.
			this.OutStreamBufferFilter.Add((ISoundFilter)this._volumeFilter);

			this.SetVolumeToMeter = false;
		}

		/// <summary>
		/// 释放Asio播放器
		/// </summary>
		~AsioPlayer() {
			// Dispose suppresses finalization, so this runs only when the player was never
			// disposed.
			this.Dispose();
		}

		internal override void DeviceVolumeUpdated(float factor) {
			this._volumeFilter.Volume = factor;
		}


		/// <summary>
		/// 返回播放器支持的最大播放倍速。
		/// </summary>
		public override float MaxSpeed {
			// MaxSpeed and MinSpeed are both 1.0, so speed cannot change with this player.
			get { return 1.0f; }
		}

		/// <summary>
		/// 返回播放器支持的最小播放倍速。
		/// </summary>
		public override float MinSpeed {
			get { return 1.0f; }
		}

		/// <summary>
		/// 发生状态改变事件。
		/// </summary>
		/// <param name="e"></param>
		protected override void OnStatusChanged(StatusChangedEventArgs e) {
			// The processor status is set before the base raises the event, so handlers already
			// see the card in the new state.
			this.ProcessStatusChanged(e);
			base.OnStatusChanged(e);
		}

		/// <summary>
		/// 媒体加载的时候，会按情况加入采样率减半过滤器。
		/// </summary>
		/// <param name="e"></param>
		protected override void OnStreamLoaded(PlayerEventArgs e) {
			// The halving filter is removed first so that loading a second 96000 Hz stream does
			// not add it twice.
			if (this.InStreamBufferFilter.Contains(this._sampleHalferFilter)) {
				this.InStreamBufferFilter.Remove(this._sampleHalferFilter);
			}

			// At 48000 Hz the chain is left unchanged; at 96000 Hz the halving filter goes into
			// the input chain; any other rate throws before the base handler runs.
			if (this.OutStreamBufferFilter.OutputFormat.SamplesPerSecond == 48000) {
			} else if (this.OutStreamBufferFilter.OutputFormat.SamplesPerSecond == 96000) {
				this.InStreamBufferFilter.Add(this._sampleHalferFilter);
			} else {
				throw new InvalidWaveFormatException(
					"Sample rate not supported:" + this.OutStreamBufferFilter.OutputFormat.SamplesPerSecond);
			}

			// The base handler runs only after the filter chain has been settled for the new
			// stream.
			base.OnStreamLoaded(e);
		}

		/// <summary>
		/// 取播放位置，以采样记。
		/// </summary>
		/// <returns>根据目前已播放的文件部分，加上实际声卡播放的部分，得出文件当前的播放采样数。</returns>
		public override uint GetSamplePosition() {
			// The base already leaves out the two buffer halves the card holds: the one it plays
			// and the one read for it next.
			return base.GetSamplePosition();
		}

		/// <summary>
		/// 释放播放器
		/// </summary>
		public override void Dispose() {
			this.DisposeProcessor();
			GC.SuppressFinalize(this);

			base.Dispose();
		}

		/// <summary>
		/// 取播放器的当前输出频道
		/// </summary>
		public new AsioChannel Channel {
			// Every constructor here passes an AsioChannel to the base, which is what this cast
			// relies on.
			get { return (AsioChannel)base.Channel; }
		}

		#region processing Asio player 与 Asio processor

		private void ProcessStatusChanged(StatusChangedEventArgs e) {
			switch (e.CurrentStatus) {
				case AudioUnitStatus.Stopped:
					this._outputProcessor.Status = ProcessorStatus.Stopped;
					break;
				case AudioUnitStatus.Playing:
					// A processor is rebuilt only when starting from Stopped; resuming from Paused
					// keeps the existing one.
					if (e.PreviousStatus == AudioUnitStatus.Stopped) {
						this.DisposeProcessor();
						this.CreateProcessor();
					}
					this._outputProcessor.Status = ProcessorStatus.Processing;
					break;
				case AudioUnitStatus.Paused:
					this._outputProcessor.Status = ProcessorStatus.Paused;
					break;
				default:
					break;
			}
		}

		private void CreateProcessor() {
			WaveFormat asioOutputFormat = this.OutStreamBufferFilter.OutputFormat;
			// A one-channel output format gets a mono processor under the "Mono" stream key; any
			// other channel count gets a stereo one under "Stereo".
			if (asioOutputFormat.Channels == 1) {
				this._outputProcessor = AsioAudioManager.CreateMonoPlayer(
				this.Channel.LeftChannel,
				this.Channel.RightChannel,
				asioOutputFormat.BitsPerSample,
				asioOutputFormat.SamplesPerSecond);
				// The card pulls its samples from the player's output buffer stream, which comes
				// after the output filters.
				this._outputProcessor.Streams["Mono"].UnderlyingStream = this.OutBufferStream;
			} else {
				this._outputProcessor = AsioAudioManager.CreateStereoPlayer(
				this.Channel.LeftChannel,
				this.Channel.RightChannel,
				asioOutputFormat.BitsPerSample,
				asioOutputFormat.SamplesPerSecond);
				this._outputProcessor.Streams["Stereo"].UnderlyingStream = this.OutBufferStream;
			}
		}

		private void DisposeProcessor() {
			// Before the first Playing there is no processor, so disposing does nothing.
			if (this._outputProcessor == null) {
				return;
			}
			// Processing is stopped before the native processor is released.
			this._outputProcessor.Status = ProcessorStatus.Stopped;
			this._outputProcessor.Dispose();
		}

		/// <summary>
		/// 取当前Asio驱动的立体声输出频道。
		/// </summary>
		/// <param name="asioDriverNameInvariant">频道是否不依赖驱动的名称</param>
		/// <returns>返回输出频道。</returns>
		public static AsioChannel[] GetOutputChannels(bool asioDriverNameInvariant) {
			// When invariant is true, an empty name is used instead of the current driver's name.
			String driverName = asioDriverNameInvariant ?
				"" : AsioAudioManager.DriverManager.GetCurrentDriverName();
			const int SAMPLE_CHANNELS = 2;

			ChannelNumberInfo channelInfo = DaldaRa.ManagedAsio.ManagedAsio.Channels;
			// Outputs are paired by integer division. For example, 5 outputs give 2 stereo
			// channels, (0,1) and (2,3), and the odd last output is left out.
			AsioChannel[] channels = new AsioChannel[channelInfo.Output / SAMPLE_CHANNELS];
			for (int i = 0; i < channels.Length; i++) {
				channels[i] = new AsioChannel(driverName,
											i * SAMPLE_CHANNELS, i * SAMPLE_CHANNELS + 1, false);
			}

			return channels;
		}

		/// <summary>
		/// 取当前Asio驱动的立体声输出频道。
		/// 注意，本方法默认是与当前所选的Asio驱动名称无关的。
		/// </summary>
		/// <returns>返回输出频道。</returns>
		public static AsioChannel[] GetOutputChannels() {
			// This overload always asks for driver-name-invariant channels.
			return GetOutputChannels(true);
		}

		#endregion processing Asio player 与 Asio processor
	}
}
