/*
 * Holds command-line arguments in a list that is never changed after construction. Each call that
 * narrows or extends it returns a new collection, or the same one when nothing changes, so earlier
 * instances keep their contents. Option lookups ignore case using the current culture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ELVALIX.DBS.Setup
{
	[Localizable(false)]
	public class ArgsCollection
	{
		private readonly IList<string> _args;

		public ArgsCollection(IEnumerable<string> args)
		{
			_args = args.ToList();
		}

		public ArgsCollection(ArgsCollection args)
		{
			_args = new List<string>(args._args);
		}

		public int Count
		{
			get { return _args.Count; }
		}

		public bool FirstIs(string arg)
		{
			return _args.Count > 0 && _args[0].Equals(arg, StringComparison.CurrentCultureIgnoreCase);
		}

		public ArgsCollection SkipFirst()
		{
			return new ArgsCollection(_args.Skip(1));
		}

		public ArgsCollection SkipOption(string arg)
		{
			return new ArgsCollection(_args.Where(x => !x.Equals(arg, StringComparison.CurrentCultureIgnoreCase)));
		}

		public ArgsCollection AddOption(string arg)
		{
			// Returns this unchanged when arg is already present in any casing or is only
			// whitespace; otherwise the copy gets arg at the end.
			return !HasOption(arg) && arg.Trim().Length > 0 ? new ArgsCollection(new List<string>(_args) { arg }) : this;
		}

		public ArgsCollection PrependOption(string arg)
		{
			if (HasOption(arg) || arg.Trim().Length <= 0)
			{
				return this;
			}

			var args = new List<string>(_args);
			args.Insert(0, arg);
			return new ArgsCollection(args);
		}

		public string this[int index]
		{
			get { return _args[index]; }
		}

		public static implicit operator string[](ArgsCollection collection)
		{
			return collection._args.ToArray();
		}

		public bool HasOption(string arg)
		{
			return _args.Any(x => x.Equals(arg, StringComparison.CurrentCultureIgnoreCase));
		}
	}
}
