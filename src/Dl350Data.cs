namespace Evvivo.Dl350Importer
{
	/// <summary>
	/// YOKOGAWA DL350イメージファイルのProperty、SamplingDataを格納するクラス
	/// </summary>
	internal class Dl350Data
	{
		/// <summary>
		/// チャンネルID
		/// </summary>
		public int ChannelId { get; set; }

		/// <summary>
		/// チャンネルEnable
		/// </summary>
		public bool ChannelEnabled { get; set; }

		/// <summary>
		/// チャンネル名
		/// </summary>
		public string ChannelName { get; set; }

		/// <summary>
		/// ファイル名
		/// </summary>
		public string FileName { get; set; }

		/// <summary>
		/// コメント
		/// </summary>
		public string Comment { get; set; } = string.Empty;

		/// <summary>
		/// X軸単位
		/// </summary>
		public string UnitX { get; set; }

		/// <summary>
		/// Y軸単位
		/// </summary>
		public string UnitY { get; set; }

		/// <summary>
		/// X軸のサンプルの間隔
		/// </summary>
		public double DeltaX { get; set; }

		/// <summary>
		/// Y軸の校正値(傾き)
		/// </summary>
		public double SlopeY { get; set; }

		/// <summary>
		/// X軸のオフセット
		/// </summary>
		public double OffsetX { get; set; }

		/// <summary>
		/// Y軸のオフセット
		/// </summary>
		public double OffsetY { get; set; }

		/// <summary>
		/// サンプリングデータ格納用配列
		/// </summary>
		public float[] SamplingDatas { get; set; } = new float[1];

		/// <summary>
		/// トリガー時間
		/// </summary>
		public double TriggerTime { get; set; }

		/// <summary>
		/// グループID
		/// </summary>
		public int GroupId { get; set; } = -1;

		/// <summary>
		/// グループ名
		/// </summary>
		public string GroupName { get; set; }

		/// <summary>
		/// サンプリング数
		/// </summary>
		public int BlockSize { get; set; }

		/// <summary>
		/// サンプリングデータの型
		/// </summary>
		public string VDataType { get; set; }

		/// <summary>
		/// famosデータに変換する
		/// </summary>
		public FamosDataEx ToFamosDataEx()
		{
			// SamplingCount comes from the array length, not from BlockSize. SamplingDatas starts
			// as a one-element array, so an entry with no data loaded reports 1 instead of
			// throwing on null. ChannelEnabled becomes 1 or 0 because the struct field is
			// marshalled as a 4-byte int.
			return new FamosDataEx
			{
				ChannelID = ChannelId,
				ChannelEnabled = ChannelEnabled ? 1 : 0,
				ChannelName = ChannelName,
				Comment = Comment,
				DeltaX = DeltaX,
				SlopeY = SlopeY,
				FileName = FileName,
				OffsetX = OffsetX,
				OffsetY = OffsetY,
				TriggerTime = TriggerTime,
				SamplingCount = SamplingDatas.Length,
				UnitX = UnitX,
				UnitY = UnitY,
				GroupID = GroupId,
				GroupName = GroupName,
				VDataType = VDataType
			};
		}
	}
}
