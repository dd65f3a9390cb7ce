/*
 * Copies raw byte runs into the Writer at Written, and lets the Reader hand out slices and step
 * past them.
 */
using System;

namespace Conflux.Net
{
	public sealed partial class AuthorityPresentationCodec
	{
		private ref partial struct Writer
		{
			internal void Bytes(ReadOnlySpan<byte> value)
			{
				value.CopyTo(_bytes[Written..]);
				Written+=value.Length;
			}
		}

		private ref partial struct Reader
		{
			internal int Remaining => _bytes.Length-_at;
			internal ReadOnlySpan<byte> Bytes(int count)
			{
				// A negative or overlong count throws before the cursor moves.
				if(count<0 || Remaining<count) throw new ArgumentException("Truncated presentation packet");
				var value=_bytes.Slice(_at,count);
				_at+=count;
				return value;
			}
		}
	}
}
