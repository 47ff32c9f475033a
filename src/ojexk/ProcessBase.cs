/*
 * Base for shell commands that run on their own background thread. Start captures the terminal,
 * calls OnStarting and launches Run, which calls the subclass's Execute. Any failure becomes exit
 * code 127; Run then raises Exited, clears running and signals the event WaitForExit waits on.
 * Writes encode text onto the terminal stream or the context streams. ReadLine is a line editor
 * with history, cursor keys and escape sequences when a terminal exists, and plain line splitting
 * when none does. Shutdown sets a flag that CheckShutDown turns into an exception on the next
 * clear, read or write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Rebex;
using ojexk;

namespace ojexk {

 internal abstract class ProcessBase : ICommand, IShellOutput {

  /// <summary>
  /// Newest entry sits at index 0, and AddToHistory caps the list at 64 entries. While the user is
  /// browsing, index 0 holds the line being edited.
  /// </summary>
  private readonly List<String> history = new List<String>();

  /// <summary>
  /// A value of -1 means history is not being browsed; any other value is the index of the entry
  /// currently shown.
  /// </summary>
  private Int32 historyIndex = -1;

  /// <summary>
  /// Collects the characters between "ESC [" and the final letter or '~'. For ESC [ 3 ~ it holds
  /// "3".
  /// </summary>
  private readonly StringBuilder escapeSequence = new StringBuilder();

  private readonly StringBuilder line = new StringBuilder();

  private readonly Encoding encoding;

  /// <summary>
  /// A single stateful decoder, so a multi-byte character fed in one byte per ReadChar iteration is
  /// assembled across calls.
  /// </summary>
  private readonly Decoder decoder;

  private readonly IShell context;

  private readonly ISubsystemContext server;

  private readonly IChannel session;

  private Terminal terminal;

  private Thread thread;

  /// <summary>
  /// The volatile flags are set from outside the worker thread and read on it.
  /// </summary>
  private volatile Boolean running;

  private volatile Boolean closing;

  private volatile Boolean shutDown;

  private Int32 exitCode;

  int ICommand.ExitCode {
   get {
    return exitCode;
   }
  }

  protected void SetExitCode(Int32 code) {
   exitCode = code;
  }

  protected Terminal Terminal {
   get {
    return terminal;
   }
  }

  private Stream input;

  protected Stream Input {
   get {
    if (input == null) {
     input = context.GetInputStream();
    }
    return input;
   }
  }

  private Stream output;

  /// <summary>
  /// The stream is picked and cached on first access, so an access before Start captures the
  /// terminal keeps the context stream.
  /// </summary>
  protected Stream Output {
   get {
    if (output == null) {
     if (terminal == null) {
      output = context.GetOutputStream();
     }
     else {
      output = terminal.OutputStream;
     }
    }
    return output;
   }
  }

  private Stream error;

  /// <summary>
  /// With a terminal, error text goes to the same stream as normal output.
  /// </summary>
  protected Stream Error {
   get {
    if (error == null) {
     if (terminal == null) {
      error = context.GetErrorStream();
     }
     else {
      error = terminal.OutputStream;
     }
    }
    return error;
   }
  }

  protected IShell Context {
   get {
    return context;
   }
  }

  private readonly ManualResetEvent finished;

  private EventHandler exited;

  internal void ReportError(Exception ex) {
   server.ReportError(session, ex);
  }

  bool ICommand.IsRunning {
   get {
    return running;
   }
  }

  /// <summary>
  /// The terminal must be captured before the thread starts, because ReadLine takes a different
  /// path when it is null.
  /// </summary>
  void ICommand.Start() {
   terminal = context.Terminal;
   running = true;
   OnStarting();
   thread = new Thread(Run);
   thread.IsBackground = true;
   thread.Name = Thread.CurrentThread.Name + ".Process";
   thread.Start();
  }

  void ICommand.Close() {
   closing = true;
  }

  void ICommand.Shutdown() {
   shutDown = true;
   OnShutdown();
  }

  bool ICommand.WaitForExit(Int32 timeout) {
   return finished.WaitOne(timeout, false);
  }

  protected ProcessBase(IShell context) {
   this.context = context;
   session = context.Channel;
   server = context.Server;
   encoding = context.Server.GetEncoding();
   decoder = encoding.GetDecoder();
   finished = new ManualResetEvent(false);
  }

  private Boolean escapePending;

  private Boolean inEscapeSequence;

  private Int32 cursor;

  private Boolean overwrite;

  private Boolean skipLineFeed;

  /// <summary>
  /// Exited handlers run before running is cleared and finished is set, so WaitForExit returns only
  /// after they have run.
  /// </summary>
  private void Run() {
   try {
    Execute();
   }
   catch (ObjectDisposedException ex) {
    // ProcessShutDownException derives from ObjectDisposedException, so shutdowns land here and
    // are only logged at debug level, the same as a closed channel.
    if (closing || ex is ProcessShutDownException) {
     server.Log(LogLevel.Debug, "Command failed due to closed channel.");
    }
    else {
     ReportError(ex);
    }
    exitCode = 127;
   }
   catch (Exception ex) {
    ReportError(ex);
    exitCode = 127;
   }
   EventHandler handler = exited;
   if (handler != null) {
    handler(this, EventArgs.Empty);
   }
   running = false;
   finished.Set();
  }

  protected virtual void Execute() {
  }

  protected virtual void OnStarting() {
  }

  protected virtual void OnShutdown() {
  }

  protected void CheckShutDown() {
   if (shutDown) {
    throw new ProcessShutDownException("ProcessBase", "Process was shut down.");
   }
  }

  public void Clear() {
   CheckShutDown();
   terminal.Clear();
   cursor = 0;
  }

  private void WriteText(String text, Boolean newLine) {
   CheckShutDown();
   if (newLine) {
    text += "\n";
   }
   Byte[] bytes = encoding.GetBytes(text);
   Output.Write(bytes, 0, bytes.Length);
  }

  /// <summary>
  /// With no arguments the format string is written verbatim, so Write("{x}") prints "{x}" without
  /// any brace escaping.
  /// </summary>
  public void Write(String format, params Object[] args) {
   if (args == null || args.Length == 0) {
    WriteText(format, false);
    return;
   }
   WriteText(Invariant.Format(format, args), false);
  }

  public void WriteLine(String format, params Object[] args) {
   if (args == null || args.Length == 0) {
    WriteText(format, true);
    return;
   }
   WriteText(Invariant.Format(format, args), true);
  }

  public void Write(object value) {
   WriteText(value.ToString(), false);
  }

  public void WriteLine(object value) {
   WriteText(value.ToString(), true);
  }

  public void WriteLine() {
   WriteText("", true);
  }

  private void MoveCursorHome() {
   if (cursor != 0) {
    terminal.MoveCursorBack(cursor);
    cursor = 0;
   }
  }

  private void MoveCursorEnd() {
   if (cursor != line.Length) {
    terminal.MoveCursor(line.Length - cursor);
    cursor = line.Length;
   }
  }

  /// <summary>
  /// Pads with spaces to the old length to blank leftover characters. Replacing "hello" with "hi"
  /// writes "hi   " with cursor 5, then MoveCursorEnd calls MoveCursor(2 - 5).
  /// </summary>
  private void ReplaceLine(String text) {
   MoveCursorHome();
   String padded = text.PadRight(line.Length);
   Write(padded);
   line.Length = 0;
   line.Append(text);
   cursor = padded.Length;
   MoveCursorEnd();
  }

  /// <summary>
  /// A blank index 0 with two or more entries is the browsing placeholder: text replaces it, or it
  /// is removed if text equals history[1]. Otherwise text is inserted at the front unless it
  /// matches the newest entry. For example, ["", "ls"] plus "ls" gives ["ls"].
  /// </summary>
  private void AddToHistory(String text) {
   historyIndex = -1;
   if (history.Count >= 2 && history[0].Length == 0) {
    if (history[1] == text) {
     history.RemoveAt(0);
    }
    else {
     history[0] = text;
    }
   }
   else if (history.Count == 0 || history[0] != text) {
    history.Insert(0, text);
    if (history.Count > 64) {
     history.RemoveAt(history.Count - 1);
    }
   }
  }

  /// <summary>
  /// Feeds bytes one at a time until the decoder yields a character; a two-byte UTF-8 character
  /// makes the first GetChars return 0. End of stream returns null, even partway through a
  /// character.
  /// </summary>
  public Char? ReadChar() {
   CheckShutDown();
   Byte[] bytes = new Byte[1];
   Char[] chars = new Char[1];
   Stream stream = Input;
   Int32 value;
   do {
    value = stream.ReadByte();
    if (value < 0) {
     return null;
    }
    bytes[0] = (Byte) value;
   } while (decoder.GetChars(bytes, 0, 1, chars, 0) == 0);
   return chars[0];
  }

  public String ReadLine() {
   return ReadLine(false);
  }

  /// <summary>
  /// Masked input echoes '*' and disables history. Without a terminal, CR or LF ends the line,
  /// control characters are dropped and nothing is echoed.
  /// </summary>
  public String ReadLine(Boolean masked) {
   String result;
   while (true) {
    Char? next = ReadChar();
    if (!next.HasValue) {
     // At end of stream, any partial line is returned once. Only a null result signals that
     // input has ended.
     if (line.Length == 0) {
      return null;
     }
     result = line.ToString();
     line.Length = 0;
     return result;
    }
    Char ch = next.Value;
    if (terminal == null) {
     if (ch == '\n' || ch == '\r') {
      result = line.ToString();
      line.Length = 0;
      return result;
     }
     if (ch >= ' ') {
      line.Append(ch);
     }
    }
    else if (inEscapeSequence) {
     // Only an ASCII letter or '~' ends the sequence; every other character accumulates in
     // escapeSequence.
     if ((Char.IsLetter(ch) || ch == '~') && ch < 128) {
      inEscapeSequence = false;
      switch (ch) {
       // Up arrow. Given history ["pwd","ls"] and typed "ab", the first press stores "ab" at the
       // front and shows index 1 ("pwd"). The next press shows "ls", and further presses stop at
       // the oldest entry.
       case 'A':
        if (!masked && history.Count > 0) {
         Int32 index;
         if (historyIndex == -1) {
          AddToHistory(line.ToString());
          if (history.Count < 2) {
           continue;
          }
          index = 1;
         }
         else {
          // Edits made to the restored in-progress line are saved back before moving away from it.
          if (historyIndex == 0) {
           history[0] = line.ToString();
          }
          if (historyIndex >= history.Count - 1) {
           continue;
          }
          index = historyIndex + 1;
         }
         String entry = history[historyIndex = index];
         ReplaceLine(entry);
        }
        break;
       case 'B':
        // Down arrow moves toward index 0, which holds the saved in-progress line.
        if (!masked && historyIndex > 0) {
         String entry = history[--historyIndex];
         ReplaceLine(entry);
        }
        break;
       case 'C':
        if (cursor < line.Length) {
         cursor++;
         terminal.MoveCursor(1);
        }
        break;
       case 'D':
        if (cursor > 0) {
         cursor--;
         terminal.MoveCursorBack(1);
        }
        break;
       case 'F':
        MoveCursorEnd();
        break;
       case 'H':
        MoveCursorHome();
        break;
       default:
        if (ch == '~') {
         // The numeric codes map to Home (1), insert/overwrite toggle (2), Delete (3) and End (4).
         switch (escapeSequence.ToString()) {
          case "1":
           MoveCursorHome();
           break;
          case "2":
           overwrite = !overwrite;
           break;
          case "3":
           if (cursor < line.Length) {
            line.Remove(cursor, 1);
            String text = line.ToString();
            terminal.SaveCursor();
            // Redraws the tail plus one space to blank the vacated last cell, then restores the
            // cursor.
            Write(text.Substring(cursor) + " ");
            terminal.RestoreCursor();
           }
           break;
          case "4":
           MoveCursorEnd();
           break;
         }
        }
        break;
      }
     }
     else {
      escapeSequence.Append(ch);
     }
    }
    else {
     // After CR, an immediately following LF is swallowed, so CR LF ends one line rather than two.
     if (skipLineFeed) {
      skipLineFeed = false;
      if (ch == '\n') {
       continue;
      }
     }
     switch (ch) {
      // ESC only arms escapePending. A following '[' starts a sequence; otherwise '[' is ordinary
      // text.
      case '\u001b':
       escapeSequence.Length = 0;
       escapePending = true;
       break;
      case '[':
       if (escapePending) {
        escapePending = false;
        inEscapeSequence = true;
        break;
       }
       goto default;
      case '\u0008':
      case '\u007f':
       if (cursor > 0) {
        // At the end of the line EraseBack suffices. Mid-line, the tail shifts left and is redrawn
        // with a trailing blank.
        if (cursor == line.Length) {
         cursor--;
         terminal.EraseBack();
         line.Remove(cursor, 1);
        }
        else {
         cursor--;
         line.Remove(cursor, 1);
         String text = line.ToString();
         terminal.MoveCursorBack(1);
         terminal.SaveCursor();
         Write(text.Substring(cursor) + " ");
         terminal.RestoreCursor();
        }
       }
       break;
      case '\r':
      case '\n':
       skipLineFeed = ch == '\r';
       WriteLine();
       // Trailing whitespace is trimmed, and only non-empty results enter history.
       result = line.ToString().TrimEnd();
       line.Length = 0;
       cursor = 0;
       if (result.Length > 0) {
        AddToHistory(result);
       }
       return result;
      default:
       if (ch >= ' ') {
        if (cursor == line.Length) {
         line.Append(ch);
         cursor++;
         if (!masked) {
          Write(ch);
         }
         else {
          Write('*');
         }
        }
        else if (overwrite) {
         line[cursor] = ch;
         cursor++;
         if (!masked) {
          Write(ch);
         }
         else {
          Write('*');
         }
        }
        else {
         // Insert mode redraws the rest of the line after the new character, with stars when
         // masked, then restores the cursor.
         line.Insert(cursor, ch);
         cursor++;
         String text = line.ToString();
         if (!masked) {
          Write(ch);
         }
         else {
          Write('*');
         }
         terminal.SaveCursor();
         if (!masked) {
          Write(text.Substring(cursor));
         }
         else {
          Write("".PadLeft(text.Length - cursor, '*'));
         }
         terminal.RestoreCursor();
        }
       }
       break;
     }
    }
   }
  }

  /// <summary>
  /// The compare-exchange loop retries whenever another thread changed the handler list between the
  /// read and the swap, so no concurrent add or remove is lost.
  /// </summary>
  public event EventHandler Exited {
   add {
    EventHandler expected;
    EventHandler current = exited;
    do {
     expected = current;
     EventHandler combined = (EventHandler) Delegate.Combine(expected, value);
     current = Interlocked.CompareExchange(ref exited, combined, expected);
    } while (current != expected);
   }
   remove {
    EventHandler expected;
    EventHandler current = exited;
    do {
     expected = current;
     EventHandler reduced = (EventHandler) Delegate.Remove(expected, value);
     current = Interlocked.CompareExchange(ref exited, reduced, expected);
    } while (current != expected);
   }
  }

  private class ProcessShutDownException : ObjectDisposedException {

   public ProcessShutDownException(String objectName, String message) : base(objectName, message) {
   }
  }
 }
}
