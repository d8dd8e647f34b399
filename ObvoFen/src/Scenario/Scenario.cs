/*
 * Keeps an ordered list of scenario statements that it reads from and writes to text, one
 * statement per line ending in CRLF. Parsing rebuilds the list, raises Loaded, and records the
 * distinct meter tables the statements use when a MemoryModel is set. Callers can reorder or
 * remove statements, and Save writes them back in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ObvoFen.MeterProxyLib;
using System.Xml.XPath;

namespace ObvoFen.Scenario
{
    public class Scenario
    {
        List<ScenarioStatement> rows_ = new List<ScenarioStatement>();
        /// <summary>
        /// Filled only during ParseString, and only while MemoryModel is set, so MemoryModel must
        /// be assigned before loading.
        /// </summary>
        List<MeterTable> involvedTables_ = new List<MeterTable>();
        /// <summary>
        /// Raised at the end of every ParseString, with null event args, even when every line is
        /// bad.
        /// </summary>
        public event EventHandler Loaded;

        public Scenario()
        {

        }

        /// <summary>
        /// File.ReadAllText is not guarded, so a missing or unreadable file throws instead of
        /// returning false.
        /// </summary>
        public bool Load(string fileName)
        {
            string lines = File.ReadAllText(fileName);
            if (ParseString(lines) == false)
                return (false);

            return (true);
        }

        public bool Save(string fileName)
        {

            // The using declaration closes the file also when a write throws.
            using StreamWriter sw = new StreamWriter(fileName);
            foreach (ScenarioStatement statement in rows_)
            {
                // Each line is followed by CRLF, the separator ParseString splits on, so a saved
                // file loads back into the same rows.
                sw.Write(statement.GetLine() + "\r\n");

            }

            sw.Close();

            return (true);
        }

        public List<ScenarioStatement> Rows
        {
            get { return (rows_); }
        }

        /// <summary>
        /// Index 0 (already first) and -1 (not in the list) leave the list as it is.
        /// </summary>
        public void MoveStatementUp(ScenarioStatement statement)
        {
            int index = rows_.IndexOf(statement);

            if (index > 0)
            {
                rows_.RemoveAt(index);
                rows_.Insert(index - 1, statement);
            }
        }

        /// <summary>
        /// Moving the last statement down leaves the list as it is.
        /// </summary>
        public void MoveStatementDown(ScenarioStatement statement)
        {
            int index = rows_.IndexOf(statement);

            if (index < rows_.Count - 1)
            {
                rows_.RemoveAt(index);
                rows_.Insert(index + 1, statement);
            }
        }

        /// <summary>
        /// Removes only the first occurrence. InvolvedTables keeps the table until the next
        /// ParseString.
        /// </summary>
        public void RemoveStatement(ScenarioStatement statement)
        {
            rows_.Remove(statement);
        }

        /// <summary>
        /// Returns false only when every statement is BadFormat. Empty text also counts: no rows
        /// give a count of 0 == 0, so the result is false.
        /// </summary>
        public bool ParseString(string str)
        {
            string[] rows;
            int lineIndex = 0;

            // Divide in rows
            rows = str.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            // Both lists are cleared up front, so a parse replaces the scenario instead of
            // appending to it.
            rows_.Clear();
            involvedTables_.Clear();

            while (lineIndex < rows.Length)
            {
                ScenarioStatement newStatement = new ScenarioStatement();
                // ParseLines may consume several rows and moves lineIndex forward. The loop ends
                // only once lineIndex passes the last row.
                newStatement.ParseLines(rows, ref lineIndex);

                rows_.Add(newStatement);

                // Contains prevents duplicates, so each table is listed once however many
                // statements use it.
                if (MemoryModel != null &&
                    ! involvedTables_.Contains(MemoryModel.FindTable(newStatement.TableId)))
                    involvedTables_.Add(MemoryModel.FindTable(newStatement.TableId));
            }

            if (Loaded != null)
                Loaded(this, null);

            if (GetTypeCount(ScenarioStatement.enStatementType.BadFormat) == rows_.Count)
                return (false);
            else
                return (true);
        }

        private int GetTypeCount(ScenarioStatement.enStatementType type)
        {
            int count = 0;
            foreach (ScenarioStatement statement in rows_)
                if (statement.Type == type)
                    count++;
            return (count);
        }

        public List<MeterTable> InvolvedTables
        {
            get { return (involvedTables_); }
        }

        /// <summary>
        /// True when the statements touch two or more distinct tables.
        /// </summary>
        public bool IsMultiTable
        {
            get
            {
                if (involvedTables_.Count > 1)
                    return (true);
                else
                    return (false);
            }
        }

        public MeterMemoryModel MemoryModel { get; set; }
    }
}
