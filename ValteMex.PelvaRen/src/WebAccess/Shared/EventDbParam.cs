/*
 * Serializable size limits for the event database. MaxUserSetSize is clamped into the range 0 to
 * MaxFiles × MaxFileSize when it is set.
 */
namespace ValteMex.PelvaRen.WebAccess.Shared
{
	using System;

	[Serializable]
	public class EventDbParam
	{
		private int _maxFiles = 64;
		/// <summary>
		/// The default is 64 MiB.
		/// </summary>
		private long _maxFileSize = 64 * 1024 * 1024;
		/// <summary>
		/// The cast to long comes first because 4×1024³ overflows int.
		/// </summary>
		private long _userSetSize = (long)4 * 1024 * 1024 * 1024;

		public int MaxFiles
		{
			get
			{
				return _maxFiles;
			}
			set
			{
				_maxFiles = value;
			}
		}

		public long MaxFileSize
		{
			get
			{
				return _maxFileSize;
			}
			set
			{
				_maxFileSize = value;
			}
		}

		public int MaxUserSetDataRetention { get; set; }

		public long MaxUserSetSize
		{
			get
			{
				return _userSetSize;
			}
			set
			{
				if (value < 0)
					value = 0;

				// With the defaults, 64 × 64 MiB = 4 GiB, so the cap equals the default. The clamp
				// uses the current values, so MaxFiles or MaxFileSize should be set first, because
				// later changes do not re-clamp.
				if (value > _maxFiles*_maxFileSize)
					value = _maxFiles*_maxFileSize;

				_userSetSize = value;
			}
		}
	}
}
