using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
	/// <summary>
	/// <para>Contains a set of strings intersperesed with links/buttons.  Use Format() to create an instance from a format string similar to <see cref="string.Format(string,object[])"/></para>
	/// <para>Format indexes refer to either arguments or hyperlinks/buttons.  Use &lt;&lt; and &gt;&gt; for &lt; and &gt; respectively.</para>
	/// </summary>
	/// <remarks>
	/// Sample use:
	///		<code>
	///		this.Question = "More Info?";
	///		this.Prompt = LinkString.Format("See our &lt;&lt;1 website&gt;&gt;, &lt;&lt;2 support center&gt;&gt;, or the &lt;&lt;3 documentation&gt;&gt; for more help.", 1, 2, 3);
	///		</code>
	///	</remarks>
	public sealed class LinkString
	{
		private enum ParseState
		{
			Static,
			LinkIndexOrEscape,
			LinkCaption,
		}

		private readonly IReadOnlyList<string> _textParts;
		private readonly IReadOnlyList<IndexLabelPair> _links;

		/// <summary>
		/// Constructs an instance from a string directly, without placeholders
		/// </summary>
		/// <param name="text"></param>
		public LinkString(string text)
		{
			if (text == null)
			{
				throw new ArgumentNullException(nameof(text));
			}
			// No args are passed, so text parts and captions are not run through string.Format and
			// braces stay literal.
			ParseString(null, text, null, out _textParts, out _links);
		}
		private LinkString(IReadOnlyList<string> textParts, IReadOnlyList<IndexLabelPair> links)
		{
			_textParts = textParts;
			_links = links;
		}

		[SuppressMessage("Globalization", "CA1305:Specify IFormatProvider",
			Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
		public static LinkString Format(string format, params object[] args)
		{
			return Format(CultureInfo.CurrentUICulture, format, args);
		}

		[SuppressMessage("Microsoft.Naming", "CA1719:ParameterNamesShouldNotMatchMemberNames", MessageId = "1#",
			Justification = "Format is both a noun and a verb. See string.Format().")]
		public static LinkString Format(IFormatProvider provider, string format, params object[] args)
		{
			if (format == null)
			{
				throw new ArgumentNullException(nameof(format));
			}
			if (args == null)
			{
				throw new ArgumentNullException(nameof(args));
			}
			ParseString(provider, format, args, out IReadOnlyList<string> textParts, out IReadOnlyList<IndexLabelPair> links);
			return new LinkString(textParts, links);
		}

		/// <summary>
		/// The non-button parts of the string.  These parts are interspersed with the link buttons.  For example, there will be two text parts for an instance containing one link/button.
		/// </summary>
		public IReadOnlyList<string> TextParts
		{
			get { return _textParts; }
		}

		/// <summary>
		/// Link buttons, indexed by the number specified in the format string.
		/// </summary>
		public IReadOnlyList<IndexLabelPair> Links
		{
			get { return _links; }
		}

		private static string FormatIfNeeded(IFormatProvider provider, string format, object[] args)
		{
			if (args != null)
			{
				return string.Format(provider, format, args);
			}
			return format;
		}

		[SuppressMessage("Globalization", "CA1305:Specify IFormatProvider",
			Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
		private static void ParseString(IFormatProvider provider, string format, object[] args,
			out IReadOnlyList<string> textParts, out IReadOnlyList<IndexLabelPair> links)
		{
			var builder = new StringBuilder();
			var textParts1 = new List<string>();
			var links1 = new List<IndexLabelPair>();
			int linkIndex = -1;
			// Capture groups make Regex.Split keep the delimiters, so the parts come in a fixed
			// order: static text, then either "<" for a "<<" escape or a link index followed by
			// its caption. For "a <1 b> c" the parts are "a ", "", "1", "b", " c".
			string[] parts = Regex.Split(format, @"(?:(<)<|<([0-9]+) ((?:[^>]|>>)+)>)");
			var state = ParseState.Static;
			// The state machine relies on that fixed order; an escape returns to static text
			// without adding a caption part.
			foreach (string part in parts)
			{
				switch (state)
				{
					case ParseState.Static:
						builder.Append(part);
						state = ParseState.LinkIndexOrEscape;
						break;

					case ParseState.LinkIndexOrEscape:
						if (part == "<")
						{
							builder.Append(part);
							state = ParseState.Static;
							break;
						}
						// A ">>" escape in the static text becomes ">" only once the text part is
						// finished.
						builder.Replace(">>", ">");
						textParts1.Add(FormatIfNeeded(provider, builder.ToString(), args));
						builder.Clear();
						// The regex only matches digits here; a number too large for int makes
						// int.Parse throw OverflowException.
						linkIndex = int.Parse(part);
						state = ParseState.LinkCaption;
						break;

					case ParseState.LinkCaption:
						string linkButtonCaption = part.Replace("<<", "<").Replace(">>", ">");
						links1.Add(new IndexLabelPair(linkIndex, FormatIfNeeded(provider, linkButtonCaption, args)));
						state = ParseState.Static;
						break;
				}
			}
			// Trailing static text is added only when non-empty, so a string ending in a link has
			// one fewer text part than the summary describes.
			if (builder.Length > 0)
			{
				builder.Replace(">>", ">");
				textParts1.Add(FormatIfNeeded(provider, builder.ToString(), args));
			}
			textParts = textParts1.AsReadOnly();
			links = links1.AsReadOnly();
		}
	}

	/// <summary>
	/// Pairs an index with a string.  Used to associate the result of <see cref="string.Format(string, object[])"/> with an index into the args array.
	/// </summary>
	public struct IndexLabelPair : IEquatable<IndexLabelPair>
	{
		/// <summary>
		/// Index is the number written in the format string, not a position in Links.
		/// </summary>
		public IndexLabelPair(int index, string label)
		{
			Index = index;
			Label = label;
		}

		/// <summary>
		/// The index of the item
		/// </summary>
		public int Index { get; }

		/// <summary>
		/// The label of the item
		/// </summary>
		public string Label { get; }

		public bool Equals(IndexLabelPair other)
		{
			return Index == other.Index && Label == other.Label;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is IndexLabelPair))
			{
				return false;
			}
			IndexLabelPair other = (IndexLabelPair)obj;
			return Equals(other);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				int hash = 529384352;
				// This mixes in the struct's base hash along with Index and Label.
				hash = hash * -1521134295 + base.GetHashCode();
				hash = hash * -1521134295 + Index.GetHashCode();
				hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Label);
				return hash;
			}
		}

		public static bool operator==(IndexLabelPair pair1, IndexLabelPair pair2)
		{
			return pair1.Equals(pair2);
		}
		public static bool operator !=(IndexLabelPair pair1, IndexLabelPair pair2)
		{
			return !(pair1 == pair2);
		}
	}
}
