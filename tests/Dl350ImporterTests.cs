/*
 * Tests the importer singleton the way a host would call it: each test builds a synthetic .wdf
 * file with a text XHDR header and big-endian samples at a fixed offset, loads it, and checks
 * channel properties and scaled samples. A WinForms timer closes the importer's message boxes so
 * failing loads do not block. Every test shares one importer, so tests run one at a time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// インポータはシングルトンなので、テストを並列に実行しない
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evvivo.Dl350Importer.Tests
{
	/// <summary>
	/// ホストプログラムと同じ呼び出し方でDl350Importerを確認するテスト
	/// </summary>
	public class Dl350ImporterTests : IDisposable
	{
		/// <summary>
		/// The header text is written from byte 12, so it must stay under this offset minus 12
		/// bytes or the samples overwrite its tail.
		/// </summary>
		private const int DataOffset = 1024;

		private const string Trigger = "TrigTime1 2020/01/02 03:04:05\n";

		/// <summary>
		/// Seconds from 1980-01-01 to the Trigger line's time, the value the tests expect in
		/// TriggerTime.
		/// </summary>
		private static readonly double TriggerTime = (new DateTime(2020, 1, 2, 3, 4, 5) - new DateTime(1980, 1, 1)).TotalSeconds;

		/// <summary>
		/// A fresh random folder per test instance, which Dispose deletes with everything in it.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		private readonly Dl350Importer importer = Dl350Importer.Instance();

		/// <summary>
		/// Ticks are delivered by the message loop, including the modal loop a message box runs, so
		/// it can close boxes shown during LoadData.
		/// </summary>
		private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };

		private int closedBoxes;

		/// <summary>
		/// LoadDataのメッセージボックスを、そのモーダルループの中から閉じるタイマーを始める
		/// </summary>
		public Dl350ImporterTests()
		{
			this.timer.Tick += (sender, e) =>
			{
				// The open forms are copied to an array first because closing a form changes
				// Application.OpenForms.
				foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
				{
					form.Close();
					this.closedBoxes++;
				}
			};
			this.timer.Start();
		}

		public void Dispose()
		{
			this.timer.Dispose();
			// Tests that never call WriteWdf leave no folder to delete.
			if (Directory.Exists(this.folder))
			{
				Directory.Delete(this.folder, true);
			}
		}

		[Fact]
		public void DescribesTheFormat()
		{
			Assert.Equal("YOKOGAWA DL350", this.importer.FormatName);
			Assert.Equal("wdf", this.importer.DefinedExtension);
			Assert.Equal("YOKOGAWA DL350", this.importer.FormatComment);
			Assert.Equal(1, this.importer.FormatCount);
		}

		[Fact]
		public void LoadsAnalogTraces()
		{
			// Samples are scaled as raw times VResolution plus VOffset: S2 gives -2*0.5+1=0 and
			// 300*0.5+1=151, S4 -100000*2-1=-200001, U2 65535*0.25=16383.75, U4 4294967295+10.
			var path = this.WriteWdf(
				"analog",
				"TraceTotalNumber 4\nTraceNumber 4\nBlockNumber 1\nTraceName S2 S4 U2 U4\nBlockSize 2 2 2 2\n"
				+ "VResolution 0.5 2 0.25 1\nVOffset 1 -1 0 10\nVDataType IS2 IS4 IU2 IU4\nVUnit V A Pa N\n"
				+ "HResolution 0.001 0.002 0.003 0.004\nHOffset -0.5 -0.5 -0.5 -0.5\nHUnit s s s s\n" + Trigger,
				Be(2, -2, 300).Concat(Be(4, -100000, 70000)).Concat(Be(2, 65535, 2)).Concat(Be(4, 4294967295, 1)).ToArray());

			// 小数点がカンマのロケールでも、ヘッダの小数はピリオドで読む
			var culture = Thread.CurrentThread.CurrentCulture;
			// German culture uses a comma as decimal separator, so parsing "0.5" with the current
			// culture would go wrong.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				Assert.True(this.importer.LoadData(path));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}

			Assert.Equal(4, this.importer.EnabledFamosDataCount());
			var datas = this.importer.GetEnabledFamosData();
			Assert.Equal(new[] { 1, 2, 3, 4 }, datas.Select(x => x.ChannelID));
			Assert.Equal(new[] { "S2", "S4", "U2", "U4" }, datas.Select(x => x.ChannelName));
			Assert.Equal(new[] { "V", "A", "Pa", "N" }, datas.Select(x => x.UnitY));
			Assert.Equal(new[] { 0.001, 0.002, 0.003, 0.004 }, datas.Select(x => x.DeltaX));
			var u4 = datas[3];
			Assert.Equal(
				new object[] { 1, path, "analog_Meas1", 0, "IU4", "s", -0.5, 1.0, 10.0, TriggerTime, 2 },
				new object[] { u4.ChannelEnabled, u4.FileName, u4.GroupName, u4.GroupID, u4.VDataType, u4.UnitX, u4.OffsetX, u4.SlopeY, u4.OffsetY, u4.TriggerTime, u4.SamplingCount });

			Assert.Equal(new[] { 0f, 151f }, this.importer.GetSamplingData(1));
			Assert.Equal(new[] { -200001f, 139999f }, this.importer.GetSamplingData(2));
			Assert.Equal(new[] { 16383.75f, 0.5f }, this.importer.GetSamplingData(3));
			Assert.Equal(new[] { (float)(4294967295d + 10), 11f }, this.importer.GetSamplingData(4));
			// Only channels 1 to 4 exist, so an unknown channel ID gives null instead of throwing.
			Assert.Null(this.importer.GetSamplingData(5));
		}

		[Fact]
		public void SplitsALogicTraceIntoEightBitChannels()
		{
			// One B16 trace is expected to become eight channels LOGIC_1 to LOGIC_8, numbered 1 to
			// 8, each with the three samples of the trace.
			var path = this.WriteWdf(
				"logic",
				"TraceTotalNumber 1\nTraceNumber 1\nBlockNumber 1\nTraceName LOGIC\nBlockSize 3\nVResolution 1\nVOffset 0\n"
				+ "VDataType B16\nVUnit -\nHResolution 0.001\nHOffset 0\nHUnit s\n" + Trigger,
				Be(2, 0x1205, 0x3406, 0x5680));

			this.importer.LoadData(path);

			var datas = this.importer.GetEnabledFamosData();
			Assert.Equal(Enumerable.Range(1, 8).Select(i => "LOGIC_" + i), datas.Select(x => x.ChannelName));
			Assert.Equal(Enumerable.Range(1, 8), datas.Select(x => x.ChannelID));
			var zero = new[] { 0f, 0f, 0f };
			Assert.Equal(
				new[] { new[] { float.Epsilon, 0f, 0f }, new[] { 9.1835e-041f, 0f, 0f }, new[] { 9.1837e-041f, 0f, 0f }, zero, zero, zero, zero, new[] { 0f, float.Epsilon, 0f } },
				datas.Select(x => this.importer.GetSamplingData(x.ChannelID)));
		}

		[Fact]
		public void KeepsTheTraceAfterALogicTraceInEveryBlock()
		{
			// With a logic trace first, each block yields its eight bit channels plus CH2, so IDs
			// run 1 to 18 and CH2 is channel 9 in block one and 18 in block two.
			var path = this.WriteWdf(
				"logic2",
				"TraceTotalNumber 2\nTraceNumber 2\nBlockNumber 2\nTraceName LOGIC CH2\nBlockSize 2 2\nVResolution 1 1\nVOffset 0 0\n"
				+ "VDataType B16 IS2\nVUnit - V\nHResolution 0.1 0.1\nHOffset 0 0\nHUnit s s\n" + Trigger + "TrigTime2 2020/01/02 03:04:06\n",
				Be(2, 0x01, 0x01, 0x02, 0x00, 7, 8, 9, 10));

			this.importer.LoadData(path);

			var datas = this.importer.GetEnabledFamosData();
			var block = Enumerable.Range(1, 8).Select(i => "LOGIC_" + i).Concat(new[] { "CH2" });
			Assert.Equal(block.Concat(block), datas.Select(x => x.ChannelName));
			Assert.Equal(Enumerable.Range(1, 18), datas.Select(x => x.ChannelID));
			Assert.Equal(new[] { 9.1837e-041f, 0f }, this.importer.GetSamplingData(1));
			Assert.Equal(new[] { 7f, 8f }, this.importer.GetSamplingData(9));
			Assert.Equal(new[] { 0f, 0f }, this.importer.GetSamplingData(10));
			Assert.Equal(new[] { float.Epsilon, 0f }, this.importer.GetSamplingData(11));
			Assert.Equal(new[] { 9f, 10f }, this.importer.GetSamplingData(18));
		}

		[Fact]
		public void RepeatsTheTracesOfEachBlock()
		{
			// Samples are stored trace by trace with each trace's blocks in a row: A takes 1,2
			// then 3,4; B takes 5 then 6, scaled by 2 to 10 and 12. Each block becomes a group
			// with ID 0 or 1, a name ending in Meas1 or Meas2, and its own TrigTime line.
			var path = this.WriteWdf(
				"blocks",
				"TraceTotalNumber 2\nTraceNumber 2\nBlockNumber 2\nTraceName A B\nBlockSize 2 1\nVResolution 1 2\nVOffset 0 0\n"
				+ "VDataType IS2 IU2\nVUnit V A\nHResolution 0.1 0.2\nHOffset 0 0\nHUnit s s\n" + Trigger + "TrigTime2 2020/01/02 03:04:06\n",
				Be(2, 1, 2, 3, 4, 5, 6));

			this.importer.LoadData(path);

			var datas = this.importer.GetEnabledFamosData();
			Assert.Equal(new[] { 1, 2, 3, 4 }, datas.Select(x => x.ChannelID));
			Assert.Equal(new[] { "A", "B", "A", "B" }, datas.Select(x => x.ChannelName));
			Assert.Equal(new[] { "IS2", "IU2", "IS2", "IU2" }, datas.Select(x => x.VDataType));
			Assert.Equal(new[] { 0.1, 0.2, 0.1, 0.2 }, datas.Select(x => x.DeltaX));
			Assert.Equal(new[] { 0, 0, 1, 1 }, datas.Select(x => x.GroupID));
			Assert.Equal(new[] { "blocks_Meas1", "blocks_Meas1", "blocks_Meas2", "blocks_Meas2" }, datas.Select(x => x.GroupName));
			Assert.Equal(new[] { TriggerTime, TriggerTime, TriggerTime + 1, TriggerTime + 1 }, datas.Select(x => x.TriggerTime));
			Assert.Equal(new[] { new[] { 1f, 2f }, new[] { 10f }, new[] { 3f, 4f }, new[] { 12f } }, datas.Select(x => this.importer.GetSamplingData(x.ChannelID)));
		}

		[Fact]
		public void LoadsTheTracesOfEveryGroup()
		{
			// Each group repeats the trace header keys, and channels are numbered across groups,
			// so group two's trace C becomes channel 3 and reads its IS4 samples after A and B.
			var path = this.WriteWdf(
				"groups",
				"GroupNumber 2\nTraceTotalNumber 3\n"
				+ "TraceNumber 2\nBlockNumber 1\nTraceName A B\nBlockSize 1 1\nVResolution 1 1\nVOffset 0 0\n"
				+ "VDataType IS2 IS2\nVUnit V V\nHResolution 0.1 0.1\nHOffset 0 0\nHUnit s s\n"
				+ "TraceNumber 1\nBlockNumber 1\nTraceName C\nBlockSize 2\nVResolution 1\nVOffset 0\n"
				+ "VDataType IS4\nVUnit A\nHResolution 0.5\nHOffset 0\nHUnit s\n" + Trigger,
				Be(2, 1, 2).Concat(Be(4, 3, 4)).ToArray());

			this.importer.LoadData(path);

			var datas = this.importer.GetEnabledFamosData();
			Assert.Equal(new[] { 1, 2, 3 }, datas.Select(x => x.ChannelID));
			Assert.Equal(new[] { "A", "B", "C" }, datas.Select(x => x.ChannelName));
			Assert.Equal(new[] { "V", "V", "A" }, datas.Select(x => x.UnitY));
			Assert.Equal(new[] { new[] { 1f }, new[] { 2f }, new[] { 3f, 4f } }, datas.Select(x => this.importer.GetSamplingData(x.ChannelID)));
		}

		[Fact]
		public void ShowsAndRethrowsABadHeader()
		{
			// A negative total and an oversized trace and block count must both be rejected with
			// InvalidDataException thrown back to the caller.
			foreach (var header in new[] { "TraceTotalNumber -1\n", "TraceTotalNumber 1\nTraceNumber 1000\nBlockNumber 1000\n" })
			{
				var path = this.WriteWdf("bad", header, new byte[0]);
				Assert.Throws<InvalidDataException>(() => this.importer.LoadData(path));
			}

			// Two bad loads leave two boxes for the timer to close, which shows a box was shown on
			// each failure before the rethrow.
			Assert.Equal(2, this.closedBoxes);
		}

		[Fact]
		public void CutsLongStringsBetweenShiftJisCharacters()
		{
			// Each of these characters takes two bytes in Shift-JIS, so a 5-byte limit keeps two
			// whole characters (4 bytes) rather than splitting the third, and 9 bytes fits all
			// four.
			Assert.Equal("あい", "あいうえ".CutLeftString(5));
			Assert.Equal("あいうえ", "あいうえ".CutLeftString(9));
		}

		/// <summary>
		/// 値をsizeバイトのビッグエンディアンで並べる
		/// </summary>
		private static byte[] Be(int size, params long[] values)
		{
			// Takes each value's low size bytes, most significant first, for example Be(2, 300)
			// gives 0x01 0x2C and Be(2, -2) gives 0xFF 0xFE.
			return values.SelectMany(v => Enumerable.Range(0, size).Select(i => (byte)(v >> (8 * (size - 1 - i))))).ToArray();
		}

		/// <summary>
		/// XHDRブロックとDataOffsetからのサンプリングデータでwdfファイルを作る
		/// </summary>
		private string WriteWdf(string name, string header, byte[] samples)
		{
			// DataOffset is written into the header text itself, so the importer finds the samples
			// at the same offset used below.
			var text = Encoding.ASCII.GetBytes("DataOffset " + DataOffset + "\n" + header);
			var file = new byte[DataOffset + samples.Length];
			// File layout: the ASCII tag XHDR, the header length as an 8-byte big-endian number at
			// byte 4, the header text from byte 12, and the samples from DataOffset.
			Encoding.ASCII.GetBytes("XHDR").CopyTo(file, 0);
			Be(8, text.Length).CopyTo(file, 4);
			text.CopyTo(file, 12);
			samples.CopyTo(file, DataOffset);

			Directory.CreateDirectory(this.folder);
			var path = Path.Combine(this.folder, name + ".wdf");
			File.WriteAllBytes(path, file);
			return path;
		}
	}
}
