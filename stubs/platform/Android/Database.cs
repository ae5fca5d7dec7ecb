// Stand-in for the Android.Database part of the Android platform (ICursor, MatrixCursor): written
// here from the app's callers, not the real library.
using System.Collections.Generic;

namespace Android.Database
{
    public interface ICursor
    {
        bool MoveToNext();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
    }

    public class MatrixCursor : Java.Lang.Object, ICursor
    {
        private readonly string[] columns;
        private readonly List<Java.Lang.Object[]> rows = new List<Java.Lang.Object[]>();
        private int position = -1;

        public MatrixCursor(string[] columnNames) { columns = columnNames; }

        public void AddRow(Java.Lang.Object[] columnValues)
        {
            if (columnValues.Length != columns.Length)
                throw new System.ArgumentException("columnNames.length = " + columns.Length + ", columnValues.length = " + columnValues.Length);
            rows.Add(columnValues);
        }

        public bool MoveToNext()
        {
            if (position < rows.Count) position++;
            return position < rows.Count;
        }

        /// <summary>
        /// Matches the whole name only, unlike Android's cursor, which first drops any prefix up to
        /// the last dot.
        /// </summary>
        public int GetColumnIndex(string columnName) => System.Array.IndexOf(columns, columnName);

        public string GetString(int columnIndex) => rows[position][columnIndex]?.ToString();
    }
}
