/*
 * Rewrites output bytes for an interactive terminal while tracking the cursor's column and row.
 * This lets it expand tabs, wrap at the terminal width, and erase or move backwards across line
 * ends with ANSI sequences. Without a terminal type, bytes pass through unchanged. The session's
 * output stream is fetched on the first write. TerminalWriteStream exposes Write as a write-only
 * Stream, and closing it closes that output. Columns count from 1; a row of 0 leaves the row
 * untracked, so row changes are still emitted as relative moves but the stored row stays 0.
 */
using System;
using System.IO;

namespace ojexk
{
	internal class Terminal
	{
		private readonly IShell session;

		/// <summary>
		/// Fetched lazily from the session by WriteRaw; null until the first write.
		/// </summary>
		private System.IO.Stream output;

		private System.IO.Stream terminalStream;

		private string terminalType;

		private int columns;

		private int rows;

		private int column;

		private int row;

		private int savedColumn;

		private int savedRow;

		public System.IO.Stream OutputStream
		{
			get
			{
				return this.terminalStream;
			}
		}

		public string TerminalType
		{
			get
			{
				return this.terminalType;
			}
		}

		public Terminal(IShell session)
		{
			this.column = 1;
			this.row = 0;
			this.session = session;
			this.terminalStream = new Terminal.TerminalWriteStream(this);
		}

		private void WriteRaw(byte[] buffer, int offset, int count)
		{
			System.IO.Stream stream = this.output;
			if (stream == null)
			{
				this.output = stream = this.session.GetOutputStream();
			}
			stream.Write(buffer, offset, count);
		}

		private void CloseOutput()
		{
			System.IO.Stream stream = this.output;
			if (stream != null)
			{
				stream.Close();
			}
		}

		private void WriteBuffer(MemoryStream buffer)
		{
			if (buffer.Length == 0L)
			{
				return;
			}
			this.WriteRaw(buffer.GetBuffer(), 0, (int)buffer.Length);
		}

		private void WriteAscii(string text)
		{
			if (text.Length == 0)
			{
				return;
			}
			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
			this.WriteRaw(bytes, 0, bytes.Length);
		}

		public void SetSize(string terminalType, int columns, int rows)
		{
			this.terminalType = terminalType;
			this.columns = columns;
			this.rows = rows;
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			if (count == 0)
			{
				return;
			}
			// Until SetSize supplies a terminal type, no translation or cursor tracking takes
			// place.
			if (this.terminalType == null)
			{
				this.WriteRaw(buffer, offset, count);
				return;
			}
			MemoryStream result = new MemoryStream();
			for (int index = 0; index < count; index++)
			{
				byte value = buffer[offset + index];
				bool newLine = false;
				switch (value)
				{
				// A tab becomes four spaces: three here, plus a fourth written below as an
				// ordinary character, so the column normally moves by four.
				case 9:
					result.WriteByte(32);
					result.WriteByte(32);
					result.WriteByte(32);
					this.column += 3;
					value = 32;
					break;
				case 13:
					this.column = 1;
					result.WriteByte(13);
					continue;
				case 10:
				// LF and VT both end the line; VT is sent as LF without the CR.
				case 11:
					newLine = true;
					break;
				case 12:
					this.column = 1;
					this.row = 0;
					result.WriteByte(12);
					continue;
				case 8:
					this.AppendCursorMove(result, -1);
					continue;
				case 127:
					this.AppendBackspaceErase(result);
					continue;
				case 27:
					// An ESC byte is sent as a space, so written text cannot start an escape
					// sequence.
					value = 32;
					break;
				}
				if (!newLine)
				{
					result.WriteByte(value);
					if (value >= 32)
					{
						// Writing in the last column wraps: with 80 columns, the 80th character is
						// followed by CR LF and the tracked column returns to 1.
						if (this.column >= this.columns)
						{
							newLine = true;
						}
						else
						{
							this.column++;
						}
					}
				}
				if (newLine)
				{
					this.column = 1;
					// The row advances only while tracked and below the last row; at the last row
					// it stays.
					if (this.row > 0 && this.row < this.rows)
					{
						this.row++;
					}
					if (value != 11)
					{
						result.WriteByte(13);
					}
					result.WriteByte(10);
				}
			}
			this.WriteRaw(result.GetBuffer(), 0, (int)result.Length);
		}

		public void Clear()
		{
			// ESC[2J clears the screen and ESC[H homes the cursor.
			this.WriteAscii("\u001B[2J\u001B[H");
			// The cursor is now home, at column 1 as after CR/FF.
			this.column = 1;
			this.row = 0;
		}

		public void SaveCursor()
		{
			this.WriteAscii("\u001B[s");
			this.savedColumn = this.column;
			this.savedRow = this.row;
		}

		public void RestoreCursor()
		{
			// Restoring puts the tracked position back in step with the terminal's ESC[u.
			this.column = this.savedColumn;
			this.row = this.savedRow;
			this.WriteAscii("\u001B[u");
		}

		public void RequestCursorPosition()
		{
			// Only sends the query; the terminal's reply comes back in the input stream.
			this.WriteAscii("\u001B[6n");
		}

		public void EraseBack()
		{
			MemoryStream result = new MemoryStream();
			this.AppendBackspaceErase(result);
			this.WriteBuffer(result);
		}

		public void MoveCursor(int delta)
		{
			MemoryStream result = new MemoryStream();
			this.AppendCursorMove(result, delta);
			this.WriteBuffer(result);
		}

		public void MoveCursorBack(int delta)
		{
			this.MoveCursor(-delta);
		}

		private void AppendAscii(MemoryStream result, string text)
		{
			for (int index = 0; index < text.Length; index++)
			{
				result.WriteByte((byte)text[index]);
			}
		}

		private void AppendBackspaceErase(MemoryStream result)
		{
			// Mid-line, BS space BS blanks the previous character. In column 1, the cursor instead
			// goes up a line and right to the last column, blanks that cell and steps back onto
			// it.
			if (this.column > 1)
			{
				this.AppendAscii(result, "\u0008 \u0008");
				this.column--;
				return;
			}
			// Row 1 is the top, where nothing is emitted; an untracked row (0) still wraps back.
			if (this.row != 1)
			{
				this.AppendAscii(result, "\u001B[A");
				this.AppendAscii(result, "\u001B[" + (this.columns - 1).ToString() + "C");
				this.AppendAscii(result, " \u0008");
				this.column = this.columns;
				if (this.row > 1)
				{
					this.row--;
				}
			}
		}

		private void AppendCursorMove(MemoryStream result, int delta)
		{
			if (delta == 0)
			{
				return;
			}
			// A single step back mid-line is sent as a plain BS.
			if (delta == -1 && this.column > 1)
			{
				result.WriteByte(8);
				this.column--;
				return;
			}
			// The cursor becomes a linear offset from row 1, column 1; clamping to the screen
			// applies only when the row is tracked.
			int position = this.column - 1;
			position += (this.row - 1) * this.columns;
			position += delta;
			if (this.row > 0)
			{
				int limit = this.columns * this.rows;
				if (position < 0)
				{
					position = 0;
				}
				if (position >= limit)
				{
					position = limit - 1;
				}
			}
			int newRow;
			int newColumn;
			if (position >= 0)
			{
				newRow = position / this.columns + 1;
				newColumn = position % this.columns + 1;
			}
			else
			{
				// C# division rounds toward zero, so a negative offset lands on the row above.
				// Example: 80 columns at row 0, column 5, delta -10 gives offset -86, row -1 and
				// column 80 - 85 % 80 = 75, emitting ESC[A then ESC[70C.
				newRow = position / this.columns;
				newColumn = this.columns - (-(position + 1)) % this.columns;
			}
			int columnDelta = newColumn - this.column;
			int rowDelta = newRow - this.row;
			this.column = newColumn;
			if (this.row > 0)
			{
				this.row = newRow;
			}
			if (rowDelta < -1)
			{
				this.AppendAscii(result, "\u001B[" + (-rowDelta).ToString() + "A");
			}
			else if (rowDelta == -1)
			{
				this.AppendAscii(result, "\u001B[A");
			}
			else if (rowDelta == 1)
			{
				// Moving down onto column 1 is sent as CR LF, which needs no column move.
				if (newColumn == 1)
				{
					this.AppendAscii(result, "\r\n");
					return;
				}
				this.AppendAscii(result, "\u001B[B");
			}
			else if (rowDelta > 1)
			{
				this.AppendAscii(result, "\u001B[" + rowDelta.ToString() + "B");
			}
			// After any row move, the column moves relatively: BS for one step back, ESC[nD or
			// ESC[nC otherwise.
			if (columnDelta < -1)
			{
				this.AppendAscii(result, "\u001B[" + (-columnDelta).ToString() + "D");
				return;
			}
			if (columnDelta == -1)
			{
				result.WriteByte(8);
				return;
			}
			if (columnDelta == 1)
			{
				this.AppendAscii(result, "\u001B[C");
				return;
			}
			if (columnDelta > 1)
			{
				this.AppendAscii(result, "\u001B[" + columnDelta.ToString() + "C");
			}
		}

		/// <summary>
		/// Write-only adapter over Terminal.Write; once closed, writes throw
		/// ObjectDisposedException.
		/// </summary>
		private class TerminalWriteStream : ClosingStream
		{
			private bool disposed;

			private readonly Terminal owner;

			public TerminalWriteStream(Terminal owner)
			{
				this.owner = owner;
			}

			public override bool CanRead
			{
				get
				{
					return false;
				}
			}

			public override bool CanSeek
			{
				get
				{
					return false;
				}
			}

			public override bool CanWrite
			{
				get
				{
					return true;
				}
			}

			public override void Flush()
			{
			}

			public override long Length
			{
				get
				{
					throw new NotSupportedException();
				}
			}

			public override long Position
			{
				get
				{
					throw new NotSupportedException();
				}
				set
				{
					throw new NotSupportedException();
				}
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				throw new NotSupportedException();
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotSupportedException();
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException();
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				if (this.disposed)
				{
					throw new ObjectDisposedException("Stream");
				}
				this.owner.Write(buffer, offset, count);
			}

			protected override void OnClosing()
			{
				this.disposed = true;
				// Closing this stream also closes the session output, if it was ever fetched.
				this.owner.CloseOutput();
			}
		}
	}
}
