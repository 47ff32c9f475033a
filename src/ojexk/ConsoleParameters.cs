/*
 * Splits a command line into positional arguments, options and a trailing redirection, then
 * expands $NAME references inside the arguments from a supplied dictionary. The constructor does
 * all the work in a single character-by-character pass driven by a ParserState value, a quote flag
 * and an escape flag. That pass feeds AddArgument and AddOption. A second pass rewrites any
 * argument containing '$'. After construction, GetOption looks up options by name.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ojexk
{
	class ConsoleParameters
	{
		private string input;
		private List<string> arguments;
		private List<string> options;
		/// <summary>
		/// Gets every argument and option in input order, so each token also sits in Arguments or
		/// Options.
		/// </summary>
		private List<string> parameters;
		/// <summary>
		/// Set only when input ends, it begins with the '&gt;' or '|' that opened it and keeps
		/// everything after it, spaces included.
		/// </summary>
		private string redirection;
		public string Input
		{
			get
			{
				return this.input;
			}
		}
		public List<string> Arguments
		{
			get
			{
				return this.arguments;
			}
		}
		public List<string> Options
		{
			get
			{
				return this.options;
			}
		}
		public List<string> Parameters
		{
			get
			{
				return this.parameters;
			}
		}
		public string Redirection
		{
			get
			{
				return this.redirection;
			}
		}
		/// <summary>
		/// Returns the first option equal to name, giving "" as its value, or the first starting
		/// with name then '='. For example "--out=log" is stored as "out=log", so GetOption("out")
		/// gives "log". An option like "output" is skipped, and null means no match.
		/// </summary>
		public string GetOption(string name)
		{
			if (name == null)
			{
				return null;
			}
			foreach (string option in this.options)
			{
				if (option.StartsWith(name))
				{
					if (option.Length == name.Length)
					{
						return "";
					}
					if (option[name.Length] == '=')
					{
						return option.Substring(name.Length + 1);
					}
				}
			}
			return null;
		}
		private void AddArgument(string value)
		{
			this.arguments.Add(value);
			this.parameters.Add(value);
		}
		private void AddOption(string value)
		{
			this.options.Add(value);
			this.parameters.Add(value);
		}
		/// <summary>
		/// A null string is passed on as a null builder, so the other constructor throws for it.
		/// </summary>
		public ConsoleParameters(string input, Dictionary<string, string> environment, bool parseOptions) : this(input != null ? new StringBuilder(input) : null, environment, parseOptions)
		{
		}
		public ConsoleParameters(StringBuilder input, Dictionary<string, string> environment, bool parseOptions)
		{
			if (input == null)
			{
				throw new ArgumentNullException("input");
			}
			if (environment == null)
			{
				throw new ArgumentNullException("environment");
			}
			this.input = input.ToString();
			this.arguments = new List<string>();
			this.options = new List<string>();
			this.parameters = new List<string>();
			// Quote is 0 outside quotes, 1 inside single quotes and 2 inside double quotes.
			ConsoleParameters.ParserState state = ConsoleParameters.ParserState.None;
			int quote = 0;
			bool escaped = false;
			StringBuilder current = new StringBuilder();
			for (int i = 0; i < input.Length; i++)
			{
				char c = input[i];
				// Control characters are dropped, except tab, which acts as a space.
				if (c < ' ')
				{
					if (c != '\t')
					{
						continue;
					}
					c = ' ';
				}
				char kind = c;
				if (escaped)
				{
					escaped = false;
					kind = 'a';
					// An escaped character counts as plain text. An escaped '$' is stored as '$'
					// plus a bell marker, so the expansion pass skips it and then removes the
					// marker.
					if (c == '$' && environment != null && (state == ConsoleParameters.ParserState.Argument || state == ConsoleParameters.ParserState.None))
					{
						state = ConsoleParameters.ParserState.Argument;
						current.Append("$\a");
						continue;
					}
				}
				switch (kind)
				{
				case '\\':
					escaped = true;
					continue;
				case '"':
				case '\'':
					{
						if (state == ConsoleParameters.ParserState.None)
						{
							state = ConsoleParameters.ParserState.Argument;
						}
						int quoteKind = (c == '"') ? 2 : 1;
						if (quote == 0)
						{
							quote = quoteKind;
							if (state == ConsoleParameters.ParserState.ShortOption)
							{
								state = ConsoleParameters.ParserState.QuotedShortOption;
							}
							continue;
						}
						// Inside a quote, the other kind of quote is kept as text. A doubled quote
						// of the same kind, such as "", yields one literal quote.
						if (quote != quoteKind)
						{
							current.Append(c);
							continue;
						}
						if (i + 1 < input.Length && input[i + 1] == c)
						{
							i++;
							current.Append(c);
							continue;
						}
						quote = 0;
						continue;
					}
				case '-':
					// With option parsing, one dash at the start of a token opens a short option
					// and two dashes a long option, while dashes inside a token are text. Without
					// option parsing, the dash falls through as an ordinary character.
					if (parseOptions)
					{
						if (state == ConsoleParameters.ParserState.None)
						{
							if (i < input.Length - 1 && input[i + 1] == c)
							{
								state = ConsoleParameters.ParserState.LongOption;
								i++;
								continue;
							}
							state = ConsoleParameters.ParserState.ShortOption;
							continue;
						}
						current.Append(c);
						continue;
					}
					break;
				case ' ':
				case '>':
				case '|':
					// Inside quotes, or once a redirection has started, separators are kept as
					// text. Because of this, a redirection swallows the rest of the line.
					if (quote > 0)
					{
						current.Append(c);
						continue;
					}
					if (state == ConsoleParameters.ParserState.Redirect)
					{
						current.Append(c);
						continue;
					}
					if (state == ConsoleParameters.ParserState.Argument)
					{
						this.AddArgument(current.ToString());
					}
					else if (state == ConsoleParameters.ParserState.LongOption)
					{
						this.AddOption(current.ToString());
					}
					current.Length = 0;
					if (c == '>' || c == '|')
					{
						state = ConsoleParameters.ParserState.Redirect;
						current.Append(c);
						continue;
					}
					state = ConsoleParameters.ParserState.None;
					continue;
				}
				if (state == ConsoleParameters.ParserState.None)
				{
					state = ConsoleParameters.ParserState.Argument;
				}
				// Each letter of a short option group becomes its own option, so "-ab" gives
				// options "a" and "b".
				if (state == ConsoleParameters.ParserState.ShortOption)
				{
					this.AddOption(c.ToString());
				}
				else
				{
					current.Append(c);
				}
			}
			// Flushes the last token. Short options need no flush because they were added letter
			// by letter.
			if (current.Length > 0)
			{
				if (state == ConsoleParameters.ParserState.Argument)
				{
					this.AddArgument(current.ToString());
				}
				else if (state == ConsoleParameters.ParserState.LongOption)
				{
					this.AddOption(current.ToString());
				}
				else if (state == ConsoleParameters.ParserState.Redirect)
				{
					this.redirection = current.ToString();
				}
			}
			if (environment != null)
			{
				for (int i = 0; i < this.arguments.Count; i++)
				{
					string text = this.arguments[i];
					if (text.IndexOf('$') >= 0)
					{
						// Splitting on single spaces keeps empty entries, so rejoining restores
						// the original spacing.
						string[] words = text.Split(new char[]
						{
							' '
						});
						bool changed = false;
						for (int j = 0; j < words.Length; j++)
						{
							string word = words[j];
							if (word.Length >= 2)
							{
								int position = 0;
								while ((position = word.IndexOf('$', position)) >= 0)
								{
									int end = position + 1;
									while (end < word.Length)
									{
										char lower = char.ToLowerInvariant(word[end]);
										// Name characters are letters, digits, '?' and '_'. The
										// check is case-insensitive, but the name keeps its case
										// for the lookup.
										if ((lower < 'a' || lower > 'z') && (lower < '0' || lower > '9') && lower != '?' && lower != '_')
										{
											break;
										}
										end++;
									}
									int nameLength = end - position - 1;
									if (nameLength > 0)
									{
										changed = true;
										string variableName = word.Substring(position + 1, nameLength);
										string value;
										if (!environment.TryGetValue(variableName, out value))
										{
											value = "";
										}
										word = word.Substring(0, position) + value + word.Substring(end);
										// Scanning resumes after the inserted value, so a '$'
										// inside a value is not expanded again. With HOME=/h,
										// "$HOME/x" becomes "/h/x" and the scan continues at '/'.
										position += value.Length;
									}
									else
									{
										// A '$' with no name stays in place. If the escape marker
										// follows it, the marker is removed, leaving a literal
										// '$'.
										position++;
										if (position < word.Length && word[position] == '\a')
										{
											word = word.Substring(0, position) + word.Substring(position + 1);
											changed = true;
										}
									}
								}
								words[j] = word;
							}
						}
						if (changed)
						{
							// An argument that expanded to nothing, such as an unset "$X", is
							// removed. Then i-- revisits the index, which now holds the next
							// argument.
							if (words.Length == 1 && words[0] == "")
							{
								this.arguments.RemoveAt(i);
								i--;
							}
							else
							{
								this.arguments[i] = string.Join(" ", words);
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// QuotedShortOption is entered when a quote follows a single dash. Characters then collect
		/// in the buffer instead of becoming one-letter options.
		/// </summary>
		private enum ParserState
		{
			None,
			Argument,
			ShortOption,
			LongOption,
			QuotedShortOption,
			Redirect
		}
	}
}
