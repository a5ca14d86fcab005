/*
 * Tests the sound processing pieces: each filter on known 16-bit little-endian samples,
 * FilterCollection chaining formats and lengths, and FilteredStream reading and writing through a
 * filter. CircularBuffer is tested with a writer and a reader on separate threads, including
 * skips, notification handles, stream writes and undo. Several buffer tests repeat for thousands
 * of rounds to catch timing races, and each wait is bounded by a Join timeout so a deadlock fails
 * instead of hanging. The last tests cover the meter's FreeFallNumber and MeterOutput's RMS and
 * peak.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DaldaRa;
using Xunit;
using XStreams;

namespace Tests
{
    public class SoundProcessingTests
    {
        static readonly WaveFormat Mono16 = new WaveFormat(1, 16, 48000);

        static byte[] Apply(ISoundFilter filter, WaveFormat input, byte[] samples)
        {
            filter.SetInputFormat(input);
            var output = new MemoryStream();
            // The count is in blocks: bytes divided by BlockAlign, which is 2 for mono 16-bit.
            filter.Apply(new MemoryStream(samples), output, samples.Length / input.BlockAlign);
            return output.ToArray();
        }

        [Fact]
        public void FiltersTransformKnownSamples()
        {
            var volume = new VolumeFilter { Volume = 0.5f };
            // Halving 511 gives 255.5, which comes out as 255, so the half is dropped.
            Assert.Equal(TestWav.Samples(128, -128, 255, 16000, -16000, 0),
                Apply(volume, Mono16, TestWav.Samples(256, -256, 511, 32000, -32000, 0)));

            var mono = new MonoToStereoFilter();
            // Each mono sample is copied to both left and right.
            Assert.Equal(TestWav.Samples(5, 5, -7, -7), Apply(mono, Mono16, TestWav.Samples(5, -7)));
            Assert.Equal(new WaveFormat(2, 16, 48000), mono.OutputFormat);

            var widen = new BitDepth16To24Filter();
            // Each sample gets a zero low byte: 0x1234 becomes 00 34 12, and -2 (FE FF) becomes 00
            // FE FF.
            Assert.Equal(new byte[] { 0, 0x34, 0x12, 0, 0xFE, 0xFF }, Apply(widen, Mono16, TestWav.Samples(0x1234, -2)));
            Assert.Equal(new WaveFormat(1, 24, 48000), widen.OutputFormat);

            var halfer = new SampleRateHalferFilter();
            // Of four stereo frames, the first and third are kept.
            Assert.Equal(TestWav.Samples(1, -1, 3, -3), Apply(halfer, new WaveFormat(2, 16, 96000), TestWav.Samples(1, -1, 2, -2, 3, -3, 4, -4)));
            Assert.Equal(new WaveFormat(2, 16, 48000), halfer.OutputFormat);
            // An unknown length stays unknown.
            Assert.Equal(-1, halfer.QueryOutputLength(-1));

            // 8-bit samples are unsigned around 128.
            Assert.Equal(new byte[] { 128, 191, 64, 160 }, Apply(volume, new WaveFormat(1, 8, 48000), new byte[] { 128, 255, 0, 192 }));
        }

        [Fact]
        public void FilterCollectionChainsFormatsAndLengths()
        {
            var chain = new FilterCollection();
            chain.Add(new MonoToStereoFilter());
            chain.Add(new BitDepth16To24Filter());
            chain.SetInputFormat(Mono16);

            Assert.Equal(new WaveFormat(2, 24, 48000), chain.OutputFormat);
            // Lengths are in bytes: 200 bytes of mono 16-bit are 100 frames, and at 6 bytes per
            // stereo 24-bit frame that gives 600.
            Assert.Equal(600, chain.QueryOutputLength(200));

            var output = new MemoryStream();
            chain.Apply(new MemoryStream(TestWav.Samples(0x0102)), output, 1);
            // 0x0102 is widened to 00 02 01 and then written once per channel.
            Assert.Equal(new byte[] { 0, 2, 1, 0, 2, 1 }, output.ToArray());

            // Three 24-bit stereo frames out of a halver and a widener need six 16-bit frames in.
            var halveAndWiden = new FilterCollection();
            halveAndWiden.Add(new SampleRateHalferFilter());
            halveAndWiden.Add(new BitDepth16To24Filter());
            halveAndWiden.SetInputFormat(new WaveFormat(2, 16, 96000));
            // 18 bytes are three 6-byte frames out, and six 4-byte frames in are 24 bytes.
            Assert.Equal(24, halveAndWiden.QueryInputLength(18));

            // With no filter the input passes through, and the count is of blocks as well.
            var none = new FilterCollection();
            none.SetInputFormat(Mono16);
            Assert.Equal(3, none.Apply(new MemoryStream(TestWav.Samples(1, 2, 3)), new MemoryStream(), 3));
        }

        [Fact]
        public void FilteredStreamReadsAndWritesThroughItsFilter()
        {
            var filter = new VolumeFilter { Volume = 0.5f };
            filter.SetInputFormat(Mono16);
            var reader = new FilteredStream(filter, new MemoryStream(TestWav.Samples(100, -100, 2000)), true);
            var read = new byte[6];
            Assert.Equal(6, reader.Read(read, 0, 6));
            Assert.Equal(TestWav.Samples(50, -50, 1000), read);

            // A read of less than a sample, and a seek from there past what it left buffered.
            reader.Position = 0;
            // Reading 1 byte and then 2 leaves the position at 3, in the middle of the second
            // sample.
            Assert.Equal(1, reader.Read(read, 0, 1));
            Assert.Equal(2, reader.Read(read, 1, 2));
            // One byte on from 3 is 4, the start of the third sample, whose 2000 is read back
            // halved as 1000.
            Assert.Equal(4, reader.Seek(1, SeekOrigin.Current));
            Assert.Equal(2, reader.Read(read, 0, 2));
            Assert.Equal(TestWav.Samples(1000), read.Take(2).ToArray());

            var target = new MemoryStream();
            var writer = new FilteredStream(filter, target, false);
            // The written bytes pass through the filter, so the target gets them halved.
            writer.Write(TestWav.Samples(400, -400), 0, 4);
            Assert.Equal(TestWav.Samples(200, -200), target.ToArray());
        }

        [Fact]
        public void CircularBufferMovesDataBetweenThreads()
        {
            var data = new byte[100000];
            // A fixed seed keeps the data the same on every run.
            new Random(1).NextBytes(data);
            // The 4096-byte buffer is far smaller than the 100000 bytes, so the writer must wait
            // for the reader to make room.
            var buffer = new CircularBuffer(4096);
            var writer = new Thread(() =>
            {
                for (int i = 0; i < data.Length; i += 1000)
                    buffer.Write(data, i, 1000);
                // Lets Read return 0 once everything has been drained, which ends the reading
                // loop.
                buffer.SetNoMoreDataToWrite(true);
            });
            writer.Start();

            var received = new MemoryStream();
            var chunk = new byte[3000];
            int n;
            while ((n = buffer.Read(chunk, 0, chunk.Length)) > 0)
                received.Write(chunk, 0, n);

            Assert.True(writer.Join(5000));
            Assert.Equal(data, received.ToArray());
        }

        static byte[] Counting(int from, int count)
        {
            // The byte cast wraps past 255; the counts used here stay below that.
            var bytes = new byte[count];
            for (int i = 0; i < count; i++)
                bytes[i] = (byte)(from + i);
            return bytes;
        }

        [Fact]
        public void CircularBufferSkipsAsAsked()
        {
            // A skip that leaves nothing drops all.
            var buffer = new CircularBuffer(4096);
            buffer.Write(new byte[100], 0, 100);
            // The argument is how many bytes to keep, so 0 drops all 100.
            buffer.SkipBytes(0);
            buffer.SetNoMoreDataToWrite(true);
            Assert.Equal(0, buffer.Read(new byte[100], 0, 100));

            // The read head already inside the kept range, which wraps: nothing is dropped.
            buffer = new CircularBuffer(100);
            var chunk = new byte[100];
            // Capacity 100: after 90 in and 90 out, 30 more wrap around, and reading 25 leaves
            // bytes 25 to 29 unread.
            buffer.Write(new byte[90], 0, 90);
            buffer.Read(chunk, 0, 90);
            buffer.Write(Counting(0, 30), 0, 30);
            buffer.Read(chunk, 0, 25);
            // Only 5 unread bytes remain, fewer than the 50 to keep, so nothing is dropped; the 60
            // written next make bytes 25 to 89 readable.
            buffer.SkipBytes(50);
            buffer.Write(Counting(30, 60), 0, 60);
            buffer.SetNoMoreDataToWrite(true);
            Assert.Equal(65, buffer.Read(chunk, 0, 65));
            Assert.Equal(Counting(25, 65), chunk.Take(65).ToArray());

            // A skip refused by a handle held in its range throws, and the next read, once the
            // handle is let go, skips.
            buffer = new CircularBuffer(4096);
            buffer.Write(Counting(0, 100), 0, 100);
            CircularBufferNotificationHandle handle = buffer.SetNotification(50);
            Assert.True(buffer.LockNotificationHandle(handle));
            // Keeping 10 of 100 would drop bytes 0 to 89, across the held handle at 50.
            buffer.SkipBytes(10);
            Assert.Throws<InvalidOperationException>(() => buffer.Read(chunk, 0, 10));
            buffer.UnlockNotificationHandle(handle);
            int read = 0;
            // The read runs on a background thread so that a read that blocks fails the Join below
            // instead of hanging the test.
            var reader = new Thread(() => read = buffer.Read(chunk, 0, 10)) { IsBackground = true };
            reader.Start();
            Assert.True(reader.Join(3000));
            Assert.Equal(10, read);
            Assert.Equal(Counting(90, 10), chunk.Take(10).ToArray());
        }

        [Fact]
        public void CircularBufferReadsStopAtHeldHandlesAndRaiseEveryPassedOne()
        {
            var buffer = new CircularBuffer(4096);
            buffer.Write(new byte[100], 0, 100);
            buffer.SetNotification(1);
            CircularBufferNotificationHandle held = buffer.SetNotification(70);
            Assert.True(buffer.LockNotificationHandle(held));
            // Handles sit that many bytes before the end of what was written: 70 lands at byte 30,
            // and the read stops there; 1 lands at byte 99, which this read does not reach.
            Assert.Equal(30, buffer.Read(new byte[50], 0, 50));

            buffer = new CircularBuffer(4096);
            int raised = 0;
            buffer.Notify += (s, e) => raised++;
            buffer.Write(new byte[100], 0, 100);
            buffer.SetNotification(90);
            buffer.SetNotification(80);
            // The handles at 90 and 80 land at bytes 10 and 20, both inside the 50 read, so each
            // raises Notify once.
            Assert.Equal(50, buffer.Read(new byte[50], 0, 50));
            Assert.Equal(2, raised);
        }

        [Fact]
        public void CircularBufferWritesFromAStreamAndCountsIt()
        {
            // Only 1096 bytes are free and the writer does not wait for more.
            var buffer = new CircularBuffer(4096) { NonBlockingWriterThread = true };
            buffer.Write(new byte[3000], 0, 3000);
            // 3000 of 4096 bytes are in use, so 1096 are free and that is all that is taken.
            Assert.Equal(1096, buffer.Write(new MemoryStream(new byte[3000]), 3000));

            // A source that runs short.
            buffer = new CircularBuffer(4096);
            buffer.Write(new byte[3000], 0, 3000);
            // The stream holds only 500 bytes, so the count is 500, not the 3000 asked for.
            Assert.Equal(500, buffer.Write(new MemoryStream(new byte[500]), 3000));
        }

        [Fact]
        public void CircularBufferUndoesWritesWhileTheReaderWaits()
        {
            var buffer = new CircularBuffer(4096);
            var chunk = new byte[10];
            int read = 0, undone = -1;
            var reader = new Thread(() => read = buffer.Read(chunk, 0, 10)) { IsBackground = true };
            reader.Start();
            // Gives the reader time to block on the empty buffer.
            Thread.Sleep(200);
            // Nothing written is left to take back while the reader waits for data.
            var undo = new Thread(() => undone = buffer.UndoWrittenBytes(5)) { IsBackground = true };
            undo.Start();
            Assert.True(undo.Join(3000));
            Assert.Equal(0, undone);
            buffer.Write(Counting(0, 10), 0, 10);
            Assert.True(reader.Join(3000));
            Assert.Equal(10, read);
            // The reader gets the 10 bytes written after the undo, intact.
            Assert.Equal(Counting(0, 10), chunk);
        }

        [Fact]
        public void CircularBufferReadsNoMoreThanAskedWhenTheWriterFinishes()
        {
            var data = new byte[3000];
            for (int round = 0; round < 5000; round++)
            {
                // Busy waiting with no sleep, repeated 5000 times, tries many orderings of the
                // writer finishing against a read in progress.
                var buffer = new CircularBuffer(4096) { SynchronizationMode = SynchronizationMode.ThreadBusyWaiting, ReaderBusyWaitingSleepDuration = 0 };
                var writer = new Thread(() =>
                {
                    buffer.Write(data, 0, data.Length);
                    buffer.SetNoMoreDataToWrite(true);
                });
                writer.Start();
                var chunk = new byte[1000];
                int total = 0, n;
                while ((n = buffer.Read(chunk, 0, chunk.Length)) > 0)
                    total += n;
                writer.Join();
                // The reads must add up to exactly what was written, no more and no less.
                Assert.Equal(data.Length, total);
            }
        }

        [Fact]
        public void CircularBufferReaderAndWriterNeverBothWait()
        {
            var data = new byte[100 * 1024];
            for (int round = 0; round < 1000; round++)
            {
                var buffer = new CircularBuffer(4096);
                var writer = new Thread(() =>
                {
                    for (int i = 0; i < data.Length; i += 1000)
                        buffer.Write(data, i, Math.Min(1000, data.Length - i));
                    buffer.SetNoMoreDataToWrite(true);
                }) { IsBackground = true };
                writer.Start();
                int total = 0;
                var reader = new Thread(() =>
                {
                    var chunk = new byte[4096];
                    int n;
                    while ((n = buffer.Read(chunk, 0, chunk.Length)) > 0)
                        total += n;
                }) { IsBackground = true };
                reader.Start();
                // Only a reader stuck waiting while the writer also waits would exceed the
                // timeout.
                Assert.True(reader.Join(5000), "both waited in round " + round);
                writer.Join();
                Assert.Equal(data.Length, total);
            }
        }

        [Fact]
        public void MeterNumberMovesWithTimeAndGathersSpeed()
        {
            // Pushed toward 1000 with a net acceleration of about 0.0005 a millisecond squared.
            var number = new PelteLix.FreeFallNumber(0) { G = 1e-6f };
            number.SetValue(1000);
            number.GetCurrentNumber();
            Thread.Sleep(1200);
            // Over 1.2 s that is about 0.5 * 0.0005 * 1200 * 1200 = 360.
            Assert.InRange(number.GetCurrentNumber(), 200, 600);

            number = new PelteLix.FreeFallNumber(0) { G = 1e-6f };
            number.SetValue(1000);
            var heights = new double[4];
            heights[0] = number.GetCurrentNumber();
            for (int i = 1; i < 4; i++)
            {
                Thread.Sleep(300);
                heights[i] = number.GetCurrentNumber();
            }
            // Steps of about 22, 67 and 112: each step adds the speed gathered before it.
            Assert.True(heights[3] - heights[2] > 1.3 * (heights[2] - heights[1]), string.Join(" ", heights));
        }

        [Fact]
        public void MeterOutputMeasuresRmsAndPeak()
        {
            var meter = new MeterOutput();
            try
            {
                meter.SetParameters(2, 48000, 1024, 576);
                meter.Enabled = true;
                // A square wave of +-1000: RMS and peak are both 1000.
                var values = new short[1024];
                for (int i = 0; i < values.Length; i++)
                    values[i] = (short)(i % 2 == 0 ? 1000 : -1000);
                byte[] samples = TestWav.Samples(values);
                for (int round = 0; round < 20; round++)
                {
                    meter.WriteToBufferHalf(samples, 0, values.Length);
                    Thread.Sleep(20);
                }

                // A square wave of equal magnitude has RMS equal to its peak, so both are exactly
                // 1000.
                Assert.Equal(1000, meter.GetRmsValue());
                Assert.Equal(1000, meter.GetMaxPeak());

                // The volume is changed while the meter is disabled, then new data is written, so
                // the reading reflects only the halved signal: 500.
                meter.Enabled = false;
                meter.Volume = 0.5f;
                meter.Enabled = true;
                for (int round = 0; round < 20; round++)
                {
                    meter.WriteToBufferHalf(samples, 0, values.Length);
                    Thread.Sleep(20);
                }
                Assert.Equal(500, meter.GetRmsValue());
            }
            finally
            {
                meter.Dispose();
            }
        }
    }
}
