using System.Collections.Generic;

namespace Obledor.PEG.Parser
{
    // set state is passed back into new cursor objects and passed down IParser(s) and IRule(s)
    public class ParseState
    {
		// Stores Memo values based on the position in the cursor
		private readonly Dictionary<int, Dictionary<string, object>> PositionalMemos = new Dictionary<int, Dictionary<string, object>>();

		// Stores Memo values globally (regardless of the location in the cursor)
		private readonly Dictionary<string, object> Memos = new Dictionary<string, object>();

		/// <summary>
		/// A stored value whose type is not T counts as a miss, so one key can't hand back a
		/// differently typed result.
		/// </summary>
		public bool TryGetMemo<T>(int position, string key, out T value)
		{
			if (PositionalMemos.TryGetValue(position, out var localMemos) && localMemos.TryGetValue(key, out var o) && o is T t)
			{
				value = t;
				return true;
			}

			value = default;
			return false;
		}

		/// <summary>
		/// A later set overwrites the earlier entry for the same position and key.
		/// </summary>
		public void SetMemo<T>(int position, string key, T value)
		{
			if (!PositionalMemos.TryGetValue(position, out var localMemos))
			{
				localMemos = new Dictionary<string, object>();
				PositionalMemos[position] = localMemos;
			}

			localMemos[key] = value;
		}

		public bool TryGetMemo<T>(string key, out T value)
		{
			if (Memos.TryGetValue(key, out var o) && o is T t)
			{
				value = t;
				return true;
			}

			value = default;
			return false;
		}

		/// <summary>
		/// Global memos ignore position; a key set here is seen from every cursor sharing this
		/// state.
		/// </summary>
		public void SetMemo<T>(string key, T value)
		{
			Memos[key] = value;
		}
	}
}
