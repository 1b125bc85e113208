/*
 * Loads the .wdf file named by the first argument through the importer singleton and prints its
 * format properties, then each enabled channel's properties and up to its first five samples. A
 * missing argument or any load failure is caught, its message printed, and the program returns 1;
 * otherwise it returns 0.
 */
using System;
using System.Linq;

namespace Evvivo.Dl350Importer.Example
{
	/// <summary>
	/// ホストプログラムの代わりにインポータを呼び出し、読み込んだチャンネルを表示するサンプル
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// 引数のwdfファイルを読み込み、チャンネルごとのプロパティと先頭のサンプリングデータを表示する
		/// </summary>
		/// <param name="args">wdfファイルパス</param>
		/// <returns>成功時0、読み込みに失敗した時1</returns>
		private static int Main(string[] args)
		{
			var importer = Dl350Importer.Instance();
			Console.WriteLine("FormatName={0} DefinedExtension={1} FormatComment={2} FormatCount={3}", importer.FormatName, importer.DefinedExtension, importer.FormatComment, importer.FormatCount);

			try
			{
				// Indexing args also sits inside the try, so running with no argument throws here
				// and ends in the same exit code 1 path.
				importer.LoadData(args[0]);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				return 1;
			}

			Console.WriteLine("EnabledFamosDataCount={0}", importer.EnabledFamosDataCount());
			foreach (var data in importer.GetEnabledFamosData())
			{
				Console.WriteLine(
					"ChannelID={0} ChannelName={1} GroupID={2} GroupName={3} VDataType={4} UnitX={5} UnitY={6} DeltaX={7} OffsetX={8} SlopeY={9} OffsetY={10} TriggerTime={11} SamplingCount={12}",
					data.ChannelID, data.ChannelName, data.GroupID, data.GroupName, data.VDataType, data.UnitX, data.UnitY, data.DeltaX, data.OffsetX, data.SlopeY, data.OffsetY, data.TriggerTime, data.SamplingCount);
				Console.WriteLine("  " + string.Join(" ", importer.GetSamplingData(data.ChannelID).Take(5)));
			}

			return 0;
		}
	}
}
