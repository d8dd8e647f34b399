using System;

using System.Xml.Schema;
using System.Xml.Serialization;

using ObvoFen.Common;

namespace ObvoFen.Scenario
{
  /// <summary>
  /// Represents a single scenario command.
  /// </summary>
  public class ScenarioStatement
  {
    #region Nested classes

    /// <summary>
    /// Statement type.
    /// </summary>
    public enum enStatementType
    {
      /// <summary>
      /// Statement is badly formatted, most likely unparsable command.
      /// </summary>
      BadFormat,

      /// <summary>
      /// This is an empty line.
      /// </summary>
      Empty,

      /// <summary>
      /// This is a comment block only. Not commands inside.
      /// </summary>
      CommentBlock,
      /// <summary>
      /// This is a table write command
      /// </summary>
      WriteCommand,
      /// <summary>
      /// This is a sleep interval.
      /// </summary>
      Sleep
    };

    #endregion
    #region Member variables

    /// <summary>
    /// Sleep interval.
    /// </summary>
    protected int sleepInterval_ = 0;

    /// <summary>
    /// Table write command data byte array.
    /// </summary>
    protected RawData rawData_ = new RawData();

    /// <summary>
    /// Original line containing this statement. May contain useful diagnostic information if parsing fails.
    /// </summary>
    protected string originalLine_ = "";

    /// <summary>
    /// Table write command object type.
    /// </summary>
    protected enStatementType type_ = enStatementType.Empty;

    /// <summary>
    /// Command comment.
    /// </summary>
    protected string comment_ = "";

    #endregion


    #region Constructors
    public ScenarioStatement()
    {
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="type">Command object type.</param>
    public ScenarioStatement(enStatementType type)
    {
      this.type_ = type;
    }
    #endregion

    #region Properties

    /// <summary>
    /// Target table identifier.
    /// </summary>
    public int TableId { get; set; }

    /// <summary>
    /// Target table row identifier.
    /// </summary>
    public int RowId { get; set; }

    /// <summary>
    /// Table write command data byte array.
    /// </summary>
    public RawData RawData
    {
      get
      {
        return rawData_;
      }

      set
      {
        rawData_ = value;
      }
    }

    /// <summary>
    /// Get or set command comment.
    /// </summary>
    public string Comment
    {
      get
      {
        return comment_;
      }

      set
      {
        comment_ = value;
      }
    }

    /// <summary>
    /// Original source line containing this command statement.
    /// </summary>
    public string OriginalLine
    {
      get
      {
        return originalLine_;
      }
    }

    /// <summary>
    /// Statement type enum.
    /// </summary>
    public enStatementType Type
    {
      get
      {
        return type_;
      }

      set
      {
        type_ = value;
      }
    }

    /// <summary>
    /// Sleep interval.
    /// </summary>
    public int SleepInterval
    {
      get
      {
        return sleepInterval_;
      }

      set
      {
        sleepInterval_ = value;
      }
    }
    #endregion


    #region Methods
    /// <summary>
    /// Composes source line from individual fields.
    /// </summary>
    /// <returns>Composed source line.</returns>
    public string GetLine()
    {
      string res = "";
      switch(type_)
      {
        case enStatementType.BadFormat:
          res = "#"+originalLine_;
          break;
        case enStatementType.Empty:
          res = "";
          break;
        case enStatementType.CommentBlock:
          res = SerializeCommentBlock();
          break;
        case enStatementType.WriteCommand:
          // Written as "T{table}R{row},{hex}" with two upper-case hex digits each, so it matches
          // the columns that TryExtractWriteCommand reads.
          res += string.Format("T{0:X2}R{1:X2},{2:s}", TableId, RowId, RawData.HexString);
          if (Comment != "")
          {
            res += " # " + Comment;
          }
          break;
        case enStatementType.Sleep:
          // A sleep is re-emitted from the original text, not rebuilt from SleepInterval, so
          // changes to SleepInterval are not written out.
          res = originalLine_;
          break;
      }


      return res;
    }

    /// <summary>
    /// Returns the composed source line.
    /// </summary>
    /// <returns>Composed source line.</returns>
    public new string ToString()
    {
      return GetLine();
    }

    /// <summary>
    /// Composes a comment block from a string.
    /// </summary>
    /// <returns>Comment block.</returns>
    private string SerializeCommentBlock()
    {
      string[] lines;
      string commentBlock = "";

      // Empty entries are dropped, so blank comment lines are lost when the block is written back.
      lines = Comment.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
      foreach (string line in lines)
      {
        commentBlock += "# " + line + "\r\n";
      }

      return commentBlock;
    }

    /// <summary>
    /// Parses file lines to extract statement.
    /// </summary>
    /// <param name="fileRows">Source file in line array form.</param>
    /// <param name="rowIndex">Pointer to current row index</param>
    public void ParseLines(string[] fileRows, ref int rowIndex)
    {
      CleanUp();
      // Kept so a BadFormat statement can be written back as "#" plus this text, and so Sleep can
      // be re-emitted verbatim. It is the first row only, even when a comment block spans several
      // rows.
      this.originalLine_ = fileRows[rowIndex];

      // Order matters. Comment blocks are tried first so a "#" line mentioning "sleep" is not
      // taken as a sleep. Sleep is tried before write, because the write parser accepts almost any
      // line with hex digits at the fixed columns.
      if (TryExtractCommentBlock(fileRows, ref rowIndex))
      {
        type_ = enStatementType.CommentBlock;
        return;
      }

      if (TryExtractSleep(fileRows, ref rowIndex))
      {
        type_ = enStatementType.Sleep;
        return;
      }

      if (TryExtractWriteCommand(fileRows, ref rowIndex))
      {
        type_ = enStatementType.WriteCommand;
        return;
      }

      // When the write parse fails, rowIndex has still been advanced by TryExtractWriteCommand, so
      // the caller's loop always makes progress.
      type_ = enStatementType.BadFormat;
    }

    /// <summary>
    /// Parses an individual scenario statement first line.
    /// </summary>
    /// <param name="line">Scenario statement or its set of lines.</param>
    /// <param name="expectedType">Statement type expectation.</param>
    /// <returns>True if parsing statement and statement is of the expected type. False otherwise.</returns>
    public bool ParseLine(string line, enStatementType expectedType)
    {
      int ind = 0;
      // Wrapping the line in a one-element array lets the multi-row parser run with rowIndex
      // starting at 0.
      string[] lines = new string[] {line};

      ParseLines(lines, ref ind);

      return (type_ == expectedType);
    }

    /// <summary>
    /// Clean up working variables.
    /// Need to be called prior to ParseLine() call.
    /// </summary>
    private void CleanUp()
    {
      Comment = "";
      TableId = 0;
      RowId = 0;
      // RawData is cleared in place rather than replaced, so any reference a caller obtained from
      // RawData sees the reset.
      rawData_.ByteLen = 0;
      type_ = enStatementType.Empty;
    }

    /// <summary>
    /// Extracts a substring from src string.
    /// </summary>
    /// <param name="source">Source text.</param>
    /// <param name="startIndex">Starting index.</param>
    /// <param name="length">Field length.</param>
    /// <returns>Extracted field.</returns>
    private string ExtractField(string source, int startIndex, int length)
    {
      return source.Substring(startIndex, length);
    }

    /// <summary>
    /// Extracts a substring from src string.
    /// Terminates at the first occurence of terminator character, any character in terminators string.
    /// If source line is shorter than starting position throws exception.
    /// If terminator is not found extracts to the end if the line.
    /// </summary>
    /// <param name="source">Source text.</param>
    /// <param name="startIndex">Starting index.</param>
    /// <param name="terminators">String of characters used as field terminators.</param>
    /// <returns>Extracted field.</returns>
    private string ExtractField(string source, int startIndex, string terminators)
    {
      int terminatorIndex;
      string result;

      terminatorIndex = source.IndexOfAny(terminators.ToCharArray(), startIndex);
      if (terminatorIndex != -1)
      {
        result = source.Substring(startIndex, terminatorIndex - startIndex);
      }
      else
      {
        result = source.Substring(startIndex);
      }

      return result;
    }

    /// <summary>
    /// Extracts comment block from source file.
    /// </summary>
    /// <param name="sourceRows">Source rows.</param>
    /// <param name="rowIndex">Current row index.</param>
    /// <returns>True if a comment block is found at current row index. False otherwise.</returns>
    private bool TryExtractCommentBlock(string[] sourceRows, ref int rowIndex)
    {
      int commentIndex;
      string comment = "";
      string trimmedRow;
      int rowCount = 0;
      
      

      while (rowIndex < sourceRows.Length)
      {

        trimmedRow = sourceRows[rowIndex];
        trimmedRow = trimmedRow.Trim();

        commentIndex = sourceRows[rowIndex].IndexOf('#');

        // Only a '#' in column 0 of the untrimmed row starts a comment. An indented "  # x" ends
        // the block, and the trimmed copy is not used for this test.
        if (commentIndex == -1 || commentIndex != 0)
        {
          break;
        }

        // Each row's text is joined with "\r\n". For rows "# a" and "#b", Comment becomes
        // "a\r\nb\r\n", which SerializeCommentBlock turns back into "# a\r\n# b\r\n".
        comment += sourceRows[rowIndex].Substring(commentIndex+1).Trim() + "\r\n";
        rowIndex++;
        rowCount++;
      }

      if (rowCount != 0)
      {
        this.Comment = comment;
      }
      
      return rowCount != 0;
    }

    /// <summary>
    /// Tries to extract sleep command from current line.
    /// </summary>
    /// <param name="sourceRows">Source file lines. Text.Split('\n')</param>
    /// <param name="rowIndex">Current line index</param>
    /// <returns>True if sleep command is found. False otherwise.</returns>
    private bool TryExtractSleep(string[] sourceRows, ref int rowIndex)
    {
      int index;
      string sourceRow = sourceRows[rowIndex];
      sourceRow = sourceRow.Trim();

      // Matches "sleep" anywhere in the row, in any case, so a write line with "sleep" in its
      // trailing comment is also taken as a sleep.
      index = sourceRow.IndexOf("sleep", StringComparison.InvariantCultureIgnoreCase);

      if (index == -1)
      {
        return false;
      }

      // Advanced before parsing, so a sleep with a bad number still consumes the row and reports
      // success with an interval of 0.
      rowIndex++;

      // The comment is removed before the substring, but index was found in the full row. If
      // "sleep" sits past the '#', Substring throws.
      TryExtractComment(ref sourceRow);

      // "sleep 250" yields " 250". int.TryParse allows the surrounding whitespace by default, so
      // the interval is 250.
      sourceRow = sourceRow.Substring(index + "sleep".Length);
      if (!int.TryParse(sourceRow, out sleepInterval_))
      {
        sleepInterval_ = 0;
      }

      return true;
    }
    
    /// <summary>
    /// Tries to extract a table write command from the source file lines.
    /// </summary>
    /// <param name="sourceRows">Source file lines.</param>
    /// <param name="rowIndex">Current line index.</param>
    /// <returns>True if a table write command is found. False otherwise.</returns>
    private bool TryExtractWriteCommand(string[] sourceRows, ref int rowIndex)
    {
      bool result = true;
      string sourceRow = sourceRows[rowIndex];

      sourceRow = sourceRow.Trim();

      try
      {
        TryExtractComment(ref sourceRow);

        // Fixed columns. "T1AR05,0102" gives TableId 0x1A from chars 1–2 and RowId 0x05 from chars
        // 4–5. The leading letters and the comma are not checked, and byte.Parse limits each to
        // 0–255.
        TableId = byte.Parse(ExtractField(sourceRow, 1, 2), System.Globalization.NumberStyles.HexNumber);
        RowId = byte.Parse(ExtractField(sourceRow, 4, 2), System.Globalization.NumberStyles.HexNumber);

        // Tabs become spaces, and the row is trimmed again after the comment was cut off. Data
        // starts at char 7, after "TxxRyy,".
        sourceRow = sourceRow.Replace('\t', ' ');
        sourceRow = sourceRow.Trim();
        // Any exception from a short row, bad hex or the RawData setter lands in the catch, which
        // turns the line into BadFormat.
        rawData_.HexString = ExtractField(sourceRow, 7, "#").Trim();
        type_ = enStatementType.WriteCommand;

      }
      catch
      {
        result = false;
      }

      rowIndex++;

      return result;
    }

    /// <summary>
    /// Extracts a single comment if present and removes it from the line.
    /// </summary>
    /// <param name="line">String containing the line with or without a comment</param>
    private void TryExtractComment(ref string line)
    {
      // Everything after the first '#' becomes Comment, untrimmed. Without a '#', any earlier
      // Comment is cleared.
      int commentIndex = line.IndexOf("#");
      if (commentIndex == -1)
      {
        Comment = "";
        return;
      }

      this.Comment = line.Substring(commentIndex + 1);
      line = line.Substring(0, commentIndex);
    }


    #endregion
  }
}
