using System;
using System.Data;

namespace QeDataNet
{
    public static class Utility
    {
        // A row whose identity value is found in dtTarget has the values of the columns both tables hold
        // copied into that row; any other row is added to dtTarget as a new row.
        public static void MergeDataTableChanges(DataTable dtTarget, DataTable dtAddsAndChanges, String sIdentityFieldName)
        {
            foreach (DataRow source in dtAddsAndChanges.Rows)
            {
                DataRow target = null;
                foreach (DataRow row in dtTarget.Rows)
                {
                    if (source[sIdentityFieldName] != DBNull.Value && row[sIdentityFieldName].ToString() == source[sIdentityFieldName].ToString())
                    {
                        target = row;
                        break;
                    }
                }
                if (target == null)
                {
                    target = dtTarget.NewRow();
                    CopyValues(source, target, sIdentityFieldName);
                    dtTarget.Rows.Add(target);
                }
                else
                {
                    CopyValues(source, target, sIdentityFieldName);
                }
            }
        }

        private static void CopyValues(DataRow source, DataRow target, String sIdentityFieldName)
        {
            foreach (DataColumn column in source.Table.Columns)
            {
                if (target.Table.Columns.Contains(column.ColumnName) && !String.Equals(column.ColumnName, sIdentityFieldName, StringComparison.OrdinalIgnoreCase))
                    target[column.ColumnName] = source[column];
            }
        }
    }
}
