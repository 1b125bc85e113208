/*
 * Reads a YOKOGAWA DL350 WDF file into a shared list of records, one per channel and segment, and
 * hands them out as marshalable FamosDataEx structs plus float sample arrays. LoadData runs three
 * steps in a fixed order. LoadProperty scans the text header blocks and creates the records.
 * SetBitDataArray expands each B16 digital channel into eight bit channels. LoadSamplingData
 * rewinds the stream, skips to the sample area and decodes the big-endian samples into those
 * records. The singleton keeps the list and the header values dataOffset, blockNumber and
 * traceTotalNumber between calls, so the getters reflect the most recent LoadData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Evvivo.Dl350Importer
{
	/// <summary>
	/// famosData構造体
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct FamosDataEx
	{
		/// <summary>
		/// チャンネルID
		/// </summary>
		[MarshalAs(UnmanagedType.I4)]
		public int ChannelID;

		/// <summary>
		/// チャンネルEnable
		/// </summary>
		[MarshalAs(UnmanagedType.I4)]
		public int ChannelEnabled;

		/// <summary>
		/// チャンネル名
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string ChannelName;

		/// <summary>
		/// コメント
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Comment;

		/// <summary>
		/// ファイル名
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string FileName;

		/// <summary>
		/// X軸単位
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string UnitX;

		/// <summary>
		/// Y軸単位
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string UnitY;

		/// <summary>
		/// X軸のサンプルの間隔
		/// </summary>
		[MarshalAs(UnmanagedType.R8)]
		public double DeltaX;

		/// <summary>
		/// Y軸の校正値(傾き)
		/// </summary>
		[MarshalAs(UnmanagedType.R8)]
		public double SlopeY;

		/// <summary>
		/// X軸のオフセット
		/// </summary>
		[MarshalAs(UnmanagedType.R8)]
		public double OffsetX;

		/// <summary>
		/// Y軸のオフセット
		/// </summary>
		[MarshalAs(UnmanagedType.R8)]
		public double OffsetY;

		/// <summary>
		/// トリガー時間
		/// </summary>
		[MarshalAs(UnmanagedType.R8)]
		public double TriggerTime;

		/// <summary>
		/// サンプリング数
		/// </summary>
		[MarshalAs(UnmanagedType.I4)]
		public int SamplingCount;

		/// <summary>
		/// グループID
		/// </summary>
		[MarshalAs(UnmanagedType.I4)]
		public int GroupID;

		/// <summary>
		/// グループ名
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string GroupName;

		/// <summary>
		/// サンプリングデータの型
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string VDataType;
	}

	/// <summary>
	/// YOKOGAWA DL350 画像ImporterのEntryFunctionクラス
	/// </summary>
	public class Dl350Importer
	{
		/// <summary>
		/// Created lazily by Instance; every caller shares this one object and therefore the same
		/// loaded data.
		/// </summary>
		private static Dl350Importer instance;

		/// <summary>
		/// Holds all records of segment 0 first, then all of segment 1, and so on; the index
		/// arithmetic in TrigTime1 and LoadSamplingData depends on that order.
		/// </summary>
		private readonly IList<Dl350Data> famosDatas;	// 連続記録のファイルから読み込んだすべての情報を格納する配列

		/// <summary>
		/// Byte count from the start of the file to the first sample; LoadSamplingData discards
		/// exactly this many bytes.
		/// </summary>
		private int dataOffset;			// サンプリングデータまでのオフセット
		/// <summary>
		/// Also the divisor in LoadSamplingData, so a zero value there throws
		/// DivideByZeroException.
		/// </summary>
		private int blockNumber;		// 波形のセグメント数
		/// <summary>
		/// Records per segment; used as the divisor for GroupId and as the stride when TrigTime1
		/// copies segment 0's settings into later segments.
		/// </summary>
		private int traceTotalNumber;	// 記録容量が満杯となった時の1セグメントあたりの記録数

		/// <summary>
		/// コンストラクタ
		/// </summary>
		private Dl350Importer()
		{
			// Empty until LoadData runs; each LoadData clears and refills it.
			this.famosDatas = new List<Dl350Data>();
		}

		/// <summary>
		/// フォーマット文字列
		/// </summary>
		public string FormatName => "YOKOGAWA DL350";

		/// <summary>
		/// ファイルの拡張子
		/// </summary>
		public string DefinedExtension => "wdf";

		/// <summary>
		/// フォーマットコメント
		/// </summary>
		public string FormatComment => "YOKOGAWA DL350";

		/// <summary>
		/// フォーマット数
		/// </summary>
		public int FormatCount => 1;

		/// <summary>
		/// シングルトンのHandleを返却する
		/// </summary>
		/// <returns>自分自身のハンドラ</returns>
		public static Dl350Importer Instance()
		{
			// The first call creates the instance and every later call returns that same one.
			return instance ?? (instance = new Dl350Importer());
		}

		/// <summary>
		/// 取り込み対象になっているチャンネル数
		/// </summary>
		/// <returns>有効なチャンネル数</returns>
		public int EnabledFamosDataCount()
		{
			// Counts records enabled by a TraceName entry, by a later-segment copy in TrigTime1 or
			// by a B16 bit split; records never enabled are left out.
			return famosDatas.Count(x => x.ChannelEnabled);
		}

		/// <summary>
		/// 取り込み対象となっているチャンネルをfamousデータに変換して返却
		/// </summary>
		/// <returns>取り込み対象のFamos配列</returns>
		public FamosDataEx[] GetEnabledFamosData()
		{
			// Keeps list order. SamplingCount is taken from the current array length, so before
			// LoadData it reports the default one-element array.
			return famosDatas.Where(famosData => famosData.ChannelEnabled)
				.Select(famosData => famosData.ToFamosDataEx()).ToArray();
		}

		/// <summary>
		/// 指定したチャンネルのサンプリングデータを返却
		/// </summary>
		/// <param name="channelId">チャンネルID</param>
		/// <returns>サンプリングデータ</returns>
		public float[] GetSamplingData(int channelId)
		{
			// ChannelId values are list index + 1 as set in LoadSamplingData; an unknown id
			// returns null, and if ids repeat, the first match in list order wins.
			return famosDatas.Where(famosData => famosData.ChannelId == channelId)
				.Select(famosData => famosData.SamplingDatas).FirstOrDefault();
		}

		/// <summary>
		/// YOKOGAWA DL350イメージファイルを開く
		/// </summary>
		/// <param name="filePath">読み込み対象ファイルパス</param>
		/// <returns>成否</returns>
		public bool LoadData(string filePath)
		{
			// The list lives in the singleton, so clearing first keeps records from an earlier
			// file out of the result.
			this.famosDatas.Clear();

			using (var fs = File.OpenRead(filePath))
			{
				// Encoding.Default governs ReadChar and PeekChar while the text header is parsed;
				// samples are read with explicit integer reads.
				using (var br = new BinaryReader(fs, Encoding.Default))
				{
					try
					{
						// Order matters: LoadProperty leaves the stream at the end of the file,
						// SetBitDataArray must expand B16 channels before sample indices are
						// computed, and the rewind lets dataOffset count from byte 0.
						this.LoadProperty(filePath, br, fs);
						this.SetBitDataArray();
						fs.Position = 0;
						this.LoadSamplingData(br);
					}
					catch (Exception ex)
					{
						// The message is shown to the user and the exception is still rethrown, so
						// callers see the failure; the only non-throwing result is true.
						MessageBox.Show(ex.Message);
						throw;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// ファイルのプロパティ(チャンネル名、サンプリング数等)をオブジェクトに格納する
		/// </summary>
		/// <param name="filePath">拡張子を除いたファイル名</param>
		/// <param name="br">バイナリリーダ</param>
		/// <param name="fs">ファイルストリーム(ファイルの終端まで移動する)</param>
		private void LoadProperty(string filePath, BinaryReader br, FileStream fs)
		{
			// Becomes the prefix of every GroupName, e.g. "run01_Meas1" for a file named
			// run01.wdf.
			var fileName = Path.GetFileNameWithoutExtension(filePath);
			while (fs.Position < fs.Length)
			{
				// Scans for the four characters "XHDR"; other bytes are consumed and ignored, so
				// each header block is found wherever it sits.
				if (br.ReadByte() == 'X' && new string(br.ReadChars(3)) == "HDR")					// Block名 HDR?_?じゃない場合は無視
				{
					// The eight bytes after "XHDR" give the block length with the most significant
					// byte first. Filling b backwards makes BitConverter.ToInt64 return that value
					// on a little-endian machine, and it marks where this block's tag loop stops.
					var b = new byte[sizeof(long)];
					b[7] = br.ReadByte();
					b[6] = br.ReadByte();
					b[5] = br.ReadByte();
					b[4] = br.ReadByte();
					b[3] = br.ReadByte();
					b[2] = br.ReadByte();
					b[1] = br.ReadByte();
					b[0] = br.ReadByte();

					// Per-block state; firstTraceIndex is the first record filled by the current
					// group's per-channel tags.
					var traceNumber = 0;
					blockNumber = 0;
					var firstTraceIndex = 0;

					// HDR_?の終端まで進める
					var hdr_end = fs.Position + BitConverter.ToInt64(b, 0);
					var groupNumber = 0;
					while (fs.Position < hdr_end)
					{
						// Tag名
						string tag = null;

						// The tag is every character up to the first space or newline; a line
						// starting with either gives a null tag, which falls to default and is
						// skipped.
						while (br.PeekChar() != ' ' && br.PeekChar() != '\n')
						{
							tag += br.ReadChar();
						}

						switch (tag)
						{
							case "GroupNumber": // グループ数
								groupNumber = int.Parse(this.ReadWordData(br));
								break;
							case "TraceTotalNumber": // チャンネル数
								// ParseCount bounds each count by the file's byte length, so a
								// header cannot ask for more records than the file has bytes.
								this.traceTotalNumber = ParseCount(this.ReadWordData(br), fs.Length);
								break;
							case "DataOffset": // 波形データまでのオフセット
								this.dataOffset = ParseCount(this.ReadWordData(br), fs.Length);
								break;
							case "TraceNumber": // チャンネル数
								traceNumber = ParseCount(this.ReadWordData(br), fs.Length);
								break;
							case "BlockNumber": // セグメント数
								this.blockNumber = ParseCount(this.ReadWordData(br), fs.Length);
								// TraceTotalNumber must be parsed before this tag because it is
								// the divisor below; the product is taken as long so it cannot
								// wrap around int before the comparison.
								if ((long)traceNumber * blockNumber > fs.Length)
								{
									throw new InvalidDataException("Channel count exceeds file size.");
								}

								for (var idx = 0; idx < traceNumber * blockNumber; idx++)
								{
									this.famosDatas.Add(new Dl350Data()
									{
										GroupId = this.famosDatas.Count / this.traceTotalNumber,
										GroupName = string.Format("{0}_Meas{1}", fileName, this.famosDatas.Count / this.traceTotalNumber + 1).CutLeftString(256),
										FileName = filePath,
										Comment = string.Empty
									});
								}

								break;
							case "TraceName": // チャンネル名
								// Each per-channel tag carries traceNumber words on one line,
								// written in order to the current group's records; only records
								// named here start out enabled.
								for (var i = firstTraceIndex; i < traceNumber + firstTraceIndex; i++)
								{
									this.famosDatas[i].ChannelName = this.ReadWordData(br).CutLeftString(256);
									this.famosDatas[i].ChannelEnabled = true;
								}

								break;
							case "BlockSize": // サンプリング数
								for (int i = firstTraceIndex; i < traceNumber + firstTraceIndex; i++)
								{
									this.famosDatas[i].BlockSize = ParseCount(this.ReadWordData(br), fs.Length);
								}

								break;
							case "VResolution": // SlopeY
								for (int i = firstTraceIndex; i < traceNumber + firstTraceIndex; i++)
								{
									this.famosDatas[i].SlopeY = double.Parse(this.ReadWordData(br), CultureInfo.InvariantCulture);
								}

								break;
							case "VOffset": // OffsetY
								for (int i = firstTraceIndex; i < traceNumber + firstTraceIndex; i++)
								{
									this.famosDatas[i].OffsetY = double.Parse(this.ReadWordData(br), CultureInfo.InvariantCulture);
								}

								break;
							case "VDataType": // サンプリングデータのタイプ
								for (int i = firstTraceIndex; i < traceNumber + firstTraceIndex; i++)
								{
									this.famosDatas[i].VDataType = this.ReadWordData(br);
								}

								break;
							case "VUnit": // UnitY
								for (int i = firstTraceIndex; i < traceNumber + firstTraceIndex; i++)
								{
									this.famosDatas[i].UnitY = this.ReadWordData(br).CutLeftString(256);
								}

								break;
							case "HResolution": // DeltaX
								for (int i = firstTraceIndex; i < traceNumber + firstTraceIndex; i++)
								{
									this.famosDatas[i].DeltaX = double.Parse(this.ReadWordData(br), CultureInfo.InvariantCulture);
								}

								break;
							case "HOffset": // OffsetX
								for (int i = firstTraceIndex; i < traceNumber + firstTraceIndex; i++)
								{
									this.famosDatas[i].OffsetX = double.Parse(this.ReadWordData(br), CultureInfo.InvariantCulture);
								}

								break;
							case "HUnit": // UnitX
								for (int i = firstTraceIndex; i < traceNumber + firstTraceIndex; i++)
								{
									this.famosDatas[i].UnitX = this.ReadWordData(br).CutLeftString(256);
								}

								// HUnit is treated as the last per-channel tag of a group, so with
								// more than one group the next group's tags fill the following
								// traceNumber records, e.g. two groups of 4 fill records 0-3, then
								// 4-7.
								if (groupNumber > 1)
								{
									firstTraceIndex += traceNumber;
								}

								break;
							case "TrigTime1": // トリガー時間
								// Reads one TrigTime line per segment, each holding a date word
								// and a time word.
								for (int i = 0; i < this.blockNumber; i++)
								{
									DateTime date;
									if (DateTime.TryParse(this.ReadWordData(br) + " " + this.ReadWordData(br), out date))
									{
										// Stored as seconds since 1980-01-01 00:00:00, e.g.
										// 1980-01-02 00:00:01 gives 86401.
										var triggerTime = (date - new DateTime(1980, 1, 1)).TotalSeconds;

										for (int j = 0; j < this.traceTotalNumber; j++)
										{
											this.famosDatas[j + i * this.traceTotalNumber].TriggerTime = triggerTime;
											// Only segment 0's records got settings from the
											// per-channel tags, so each later segment copies name,
											// block size, scaling, units and data type from the
											// record at the same position j in segment 0.
											if (i > 0)
											{
												this.famosDatas[j + i * this.traceTotalNumber].ChannelName = this.famosDatas[j].ChannelName;
												this.famosDatas[j + i * this.traceTotalNumber].ChannelEnabled = true;
												this.famosDatas[j + i * this.traceTotalNumber].BlockSize = this.famosDatas[j].BlockSize;
												this.famosDatas[j + i * this.traceTotalNumber].SlopeY = this.famosDatas[j].SlopeY;
												this.famosDatas[j + i * this.traceTotalNumber].OffsetY = this.famosDatas[j].OffsetY;
												this.famosDatas[j + i * this.traceTotalNumber].UnitY = this.famosDatas[j].UnitY;
												this.famosDatas[j + i * this.traceTotalNumber].DeltaX = this.famosDatas[j].DeltaX;
												this.famosDatas[j + i * this.traceTotalNumber].OffsetX = this.famosDatas[j].OffsetX;
												this.famosDatas[j + i * this.traceTotalNumber].UnitX = this.famosDatas[j].UnitX;
												this.famosDatas[j + i * this.traceTotalNumber].FileName = this.famosDatas[j].FileName;
												this.famosDatas[j + i * this.traceTotalNumber].Comment = this.famosDatas[j].Comment;
												this.famosDatas[j + i * traceTotalNumber].VDataType = this.famosDatas[j].VDataType;
											}
										}
									}

									// Discards the rest of the line and its newline; before the
									// next segment it also consumes the next tag word, so the
									// following ReadWordData calls read that line's date and time.
									while (br.PeekChar() != '\n' && fs.Position < fs.Length)
									{
										br.ReadByte();
									}

									br.ReadByte();
									if ((i + 1) < this.blockNumber)
									{
										while (br.PeekChar() != ' ' && br.PeekChar() != '\n')
										{
											br.ReadChar();
										}
									}
								}

								break;
							// The newline after this tag is consumed on the next pass, where the
							// empty tag falls to default.
							case "DataEnd":
								break;
							default:
								// Unknown tags are skipped with their whole line, including the
								// newline.
								while (br.PeekChar() != '\n' && fs.Position < fs.Length)
								{
									br.ReadByte();
								}

								br.ReadByte();
								break;
						}
					}
				}
			}
		}

		/// <summary>
		/// ファイルの中身のサンプリングデータを読み込む
		/// </summary>
		/// <param name="br">バイナリリーダ</param>
		private void LoadSamplingData(BinaryReader br)
		{
			// LoadData rewound the stream to 0, so discarding dataOffset bytes leaves the reader
			// at the first sample.
			br.ReadBytes(this.dataOffset);
			// Count / blockNumber is the record count per segment after B16 expansion; samples are
			// stored channel by channel, with each channel's segments in a row. Example: with 4
			// records per segment and 2 segments, indices are visited as 0, 4, then 1, 5, and so
			// on.
			for (var i = 0; i < (this.famosDatas.Count / this.blockNumber); i++)
			{
				bool isIncremented = false;
				for (var j = 0; j < this.blockNumber; j++)
				{
					var index = i + ((this.famosDatas.Count / this.blockNumber) * j);
					var blockSize = this.famosDatas[index].BlockSize;
					// Assigns ids by list position, overwriting the ids SetBitDataArray gave the
					// records visited here.
					this.famosDatas[index].ChannelId = index + 1;
					this.famosDatas[index].SamplingDatas = new float[blockSize];
					switch (this.famosDatas[index].VDataType)
					{
						case "B16":
							// Each output sample s takes the high byte of two consecutive 16-bit
							// words, and bit k of those bytes goes to record index + k, the eight
							// records SetBitDataArray made; SetBitData folds each pair of bits
							// into one value.
							for (var s = 0; s < (blockSize / 2); s++)
							{
								var b1 = br.ReadInt16();
								b1 >>= 8;
								var b2 = br.ReadInt16();
								b2 >>= 8;
								this.famosDatas[index].SamplingDatas[s] = this.SetBitData((b1 & 0x1), (b2 & 0x1));
								this.famosDatas[index + 1].SamplingDatas[s] = this.SetBitData((b1 & 0x2) >> 1, (b2 & 0x2) >> 1);
								this.famosDatas[index + 2].SamplingDatas[s] = this.SetBitData((b1 & 0x4) >> 2, (b2 & 0x4) >> 2);
								this.famosDatas[index + 3].SamplingDatas[s] = this.SetBitData((b1 & 0x8) >> 3, (b2 & 0x8) >> 3);
								this.famosDatas[index + 4].SamplingDatas[s] = this.SetBitData((b1 & 0x10) >> 4, (b2 & 0x10) >> 4);
								this.famosDatas[index + 5].SamplingDatas[s] = this.SetBitData((b1 & 0x20) >> 5, (b2 & 0x20) >> 5);
								this.famosDatas[index + 6].SamplingDatas[s] = this.SetBitData((b1 & 0x40) >> 6, (b2 & 0x40) >> 6);
								this.famosDatas[index + 7].SamplingDatas[s] = this.SetBitData((b1 & 0x80) >> 7, (b2 & 0x80) >> 7);
							}

							// With an odd count the last word has no partner, so its bits are
							// paired with 0.
							if (blockSize % 2 != 0)
							{
								var b1 = br.ReadInt16();
								b1 >>= 8;
								var b2 = 0;
								this.famosDatas[index].SamplingDatas[blockSize / 2] = this.SetBitData((b1 & 0x1), b2);
								this.famosDatas[index + 1].SamplingDatas[blockSize / 2] = this.SetBitData((b1 & 0x2) >> 1, b2);
								this.famosDatas[index + 2].SamplingDatas[blockSize / 2] = this.SetBitData((b1 & 0x4) >> 2, b2);
								this.famosDatas[index + 3].SamplingDatas[blockSize / 2] = this.SetBitData((b1 & 0x8) >> 3, b2);
								this.famosDatas[index + 4].SamplingDatas[blockSize / 2] = this.SetBitData((b1 & 0x10) >> 4, b2);
								this.famosDatas[index + 5].SamplingDatas[blockSize / 2] = this.SetBitData((b1 & 0x20) >> 5, b2);
								this.famosDatas[index + 6].SamplingDatas[blockSize / 2] = this.SetBitData((b1 & 0x40) >> 6, b2);
								this.famosDatas[index + 7].SamplingDatas[blockSize / 2] = this.SetBitData((b1 & 0x80) >> 7, b2);
							}

							// This channel position used eight records, so the outer loop must
							// pass over the seven bit records.
							isIncremented = true;
							break;
						case "IS2":
							for (var s = 0; s < blockSize; s++)
							{
								var d = br.ReadInt16();
								// Samples are big-endian while ReadInt16 reads little-endian, so
								// the bytes are swapped back. Example: bytes 01 02 give 0x0102 =
								// 258, and with SlopeY 0.01 and OffsetY 0 the stored value is
								// 2.58.
								var c = (short)((d >> 8 & 0x00ff) | (d << 8 & 0xff00));
								this.famosDatas[index].SamplingDatas[s] = (float)(c * this.famosDatas[index].SlopeY + this.famosDatas[index].OffsetY);
							}

							break;
						case "IS4":
							for (var s = 0; s < blockSize; s++)
							{
								var d = br.ReadInt32();
								// Same correction for four bytes, reversing their order before
								// scaling.
								var c = (int)((d >> 24 & 0x000000ff) | (d >> 8 & 0x0000ff00) | (d << 8 & 0x00ff0000) | (d << 24 & 0xff000000));
								this.famosDatas[index].SamplingDatas[s] = (float)(c * this.famosDatas[index].SlopeY + this.famosDatas[index].OffsetY);
							}

							break;
						case "IU2":
							for (var s = 0; s < blockSize; s++)
							{
								// The unsigned forms keep raw values above the signed range
								// positive before scaling.
								var d = br.ReadUInt16();
								var c = (ushort)((d >> 8 & 0x00ff) | (d << 8 & 0xff00));
								this.famosDatas[index].SamplingDatas[s] = (float)(c * this.famosDatas[index].SlopeY + this.famosDatas[index].OffsetY);
							}

							break;
						case "IU4":
							for (var s = 0; s < blockSize; s++)
							{
								var d = br.ReadUInt32();
								var c = (d >> 24 & 0x000000ff) | (d >> 8 & 0x0000ff00) | (d << 8 & 0x00ff0000) | (d << 24 & 0xff000000);
								this.famosDatas[index].SamplingDatas[s] = (float)(c * this.famosDatas[index].SlopeY + this.famosDatas[index].OffsetY);
							}

							break;
						// Unknown data types read no bytes and leave the array of zeros.
						default:
							break;
					}
				}

				if (isIncremented)
				{
					// Together with the loop's own increment, this moves i past the seven derived
					// bit records.
					i += 7;
				}
			}
		}

		/// <summary>
		/// ビットデータを格納するためのファンクション
		/// </summary>
		/// <param name="a">bit1</param>
		/// <param name="b">bit2</param>
		/// <returns>ビットデータ</returns>
		private float SetBitData(int a, int b)
		{
			// Maps a pair of bits to one of four fixed float values: both clear gives 0, only the
			// first set gives float.Epsilon, and the other two combinations give the two small
			// constants below.
			if (a == 0 && b == 0)
			{
				return 0.0f;
			}
			else if (a == 0 && b != 0)
			{
				return 9.1835e-041f;
			}
			else if (a != 0 && b == 0)
			{
				return float.Epsilon;
			}
			else
			{
				return 9.1837e-041f;
			}
		}

		/// <summary>
		/// デジタルチャンネルデータを分割してファンクションから受け取る
		/// </summary>
		private void SetBitDataArray()
		{
			// Each insertion shifts later records right, and i += 7 moves past the seven just
			// added so they are not expanded again. Example: a B16 record "D" at index 3 becomes
			// D_1 at 3, with D_2 to D_8 at 4 to 10.
			for (int i = 0; i < this.famosDatas.Count; i++)
			{
				if (this.famosDatas[i].VDataType == "B16")
				{
					for (var j = 1; j < 8; j++)
					{
						// The parent's BlockSize sizes each copy's array, which LoadSamplingData
						// fills through index + k.
						this.famosDatas.Insert(i + j, new Dl350Data
						{
							SamplingDatas = new float[this.famosDatas[i].BlockSize],
							ChannelName = (this.famosDatas[i].ChannelName + "_" + (j + 1)).CutLeftString(256),
							ChannelId = i + j + 1,
							ChannelEnabled = true,
							SlopeY = this.famosDatas[i].SlopeY,
							OffsetY = this.famosDatas[i].OffsetY,
							UnitY = this.famosDatas[i].UnitY,
							DeltaX = this.famosDatas[i].DeltaX,
							OffsetX = this.famosDatas[i].OffsetX,
							UnitX = this.famosDatas[i].UnitX,
							VDataType = this.famosDatas[i].VDataType,
							FileName = this.famosDatas[i].FileName,
							Comment = this.famosDatas[i].Comment,
							GroupId = this.famosDatas[i].GroupId,
							GroupName = this.famosDatas[i].GroupName,
							TriggerTime = this.famosDatas[i].TriggerTime
						});
					}

					this.famosDatas[i].ChannelName = (this.famosDatas[i].ChannelName + "_1").CutLeftString(256);
					i += 7;
				}
			}
		}

		/// <summary>
		/// ヘッダの数値を読み込み、0以上かつ上限以下であることを確認する
		/// </summary>
		/// <param name="word">数値文字列</param>
		/// <param name="limit">上限</param>
		/// <returns>数値</returns>
		private static int ParseCount(string word, long limit)
		{
			// int.Parse throws on text that is not an integer or does not fit in int; negative
			// values and values above limit throw InvalidDataException instead.
			var value = int.Parse(word);
			if (value < 0 || value > limit)
			{
				throw new InvalidDataException("Header value out of range: " + value);
			}

			return value;
		}

		/// <summary>
		/// WDFフォーマットに従って文字列をスペースまで読み込む
		/// </summary>
		/// <param name="br">バイナリリーダ</param>
		/// <returns>文字列</returns>
		private string ReadWordData(BinaryReader br)
		{
			string strData = null;
			// Skips leading spaces so that several separators read like one; the word ends before
			// a space or newline, which are left unread, and null is returned if nothing comes
			// before them.
			while (br.PeekChar() == ' ')
			{
				br.ReadByte();
			}

			while (br.PeekChar() != ' ' && br.PeekChar() != '\n')
			{
				strData += br.ReadChar();
			}

			return strData;
		}
	}
}
