/*
 * Runs SQL text against SQLite and turns results either into lists of rows or into objects whose
 * public properties are filled from same-named columns. Every call opens its own connection and
 * disposes it before returning. Reads go through GetDataTable, which buffers the whole result in a
 * DataTable, so mapping happens after the connection is closed.
 */
using System.Data.SQLite;
using System.Reflection;
namespace MStation.LocalData;

public class SQLiteConnector
{
    readonly string connectionString = string.Empty;

    public SQLiteConnector(string connStr)
    {
        connectionString = connStr;
    }

    public object ExecuteScalar(string sql)
    {
        using (SQLiteConnection con = new SQLiteConnection(connectionString))
        {
            con.Open();

            return new SQLiteCommand(sql, con).ExecuteScalar();
        }
    }

    /// <summary>
    /// The first inner list holds the column names and each later one a row, with DBNull turned
    /// into null; two rows of "select id, name" give three lists.
    /// </summary>
    public List<List<object>> Query(string sql)
    {
        List<List<object>> rs = new();
        List<object> header = new();

        var dataTable = GetDataTable(sql);

        foreach (System.Data.DataColumn column in dataTable.Columns) { header.Add(column.ColumnName); }
        rs.Add(header);

        foreach (System.Data.DataRowView row in dataTable.DefaultView)
        {
            List<object> temp = new();
            foreach (System.Data.DataColumn column in dataTable.Columns) { temp.Add(row[column.ColumnName] is DBNull ? null : row[column.ColumnName]); }
            rs.Add(temp);
        };
        return rs;
    }

    public List<T> Query<T>(string sql)
    {
        List<T> rs = new();

        var dataTable = GetDataTable(sql);

        foreach (System.Data.DataRowView row in dataTable.DefaultView)
        {
            // T needs a public parameterless constructor, and properties with no matching column
            // keep their initial values.
            object? obj = System.Activator.CreateInstance(typeof(T)) ?? new object();
            foreach (PropertyInfo prop in typeof(T).GetProperties())
            {
                if (dataTable.Columns.Contains(prop.Name))
                {
                    AssignValue(obj, prop, row[prop.Name]);
                }
            }
            rs.Add((T)obj);
        }
        return rs;
    }

    public List<object> Query(Type type, string sql)
    {
        List<object> rs = new();

        var dataTable = GetDataTable(sql);

        foreach (System.Data.DataRowView row in dataTable.DefaultView)
        {
            object? obj = System.Activator.CreateInstance(type) ?? new object();
            foreach (PropertyInfo prop in type.GetProperties())
            {
                if (dataTable.Columns.Contains(prop.Name))
                {
                    AssignValue(obj, prop, row[prop.Name]);
                }
            }
            rs.Add(obj);
        }
        return rs;
    }

    /// <summary>
    /// Only the first row is used; no rows gives default, which is null for reference types.
    /// </summary>
    public T? QueryOne<T>(string sql)
    {
        object? obj = System.Activator.CreateInstance(typeof(T)) ?? new object();

        var dataTable = GetDataTable(sql);

        if (dataTable.Rows.Count > 0)
        {
            foreach (PropertyInfo prop in typeof(T).GetProperties())
            {
                if (dataTable.Columns.Contains(prop.Name))
                {
                    AssignValue(obj, prop, dataTable.DefaultView[0][prop.Name]);
                }
            }
            return (T)obj;
        }
        return default;
    }

    /// <summary>
    /// Unlike the generic overload, no rows still returns a new instance holding its initial
    /// values.
    /// </summary>
    public object QueryOne(Type type, string sql)
    {
        object? obj = System.Activator.CreateInstance(type) ?? new object();

        var dataTable = GetDataTable(sql);

        if (dataTable.Rows.Count > 0)
        {
            foreach (PropertyInfo prop in type.GetProperties())
            {
                if (dataTable.Columns.Contains(prop.Name))
                {
                    AssignValue(obj, prop, dataTable.DefaultView[0][prop.Name]);
                }
            }
        }
        return obj;
    }

    private void AssignValue(object? obj, PropertyInfo prop, object? val)
    {
        if (val is DBNull)
        {
            val = null;
        }
        else if ((val is long || val is long?) && (prop.PropertyType == typeof(int) || prop.PropertyType == typeof(int?)))
        {
            val = Convert.ToInt32(val);
        }
        prop.SetValue(obj, val);
    }

    public int ExecuteNonQuery(string sql)
    {
        using (SQLiteConnection con = new SQLiteConnection(connectionString))
        {
            con.Open();

            return new SQLiteCommand(sql, con).ExecuteNonQuery();
        }
    }

    /// <summary>
    /// True when at least one row was affected, so an update matching no rows reports false.
    /// </summary>
    public bool Execute(string sql)
    {
        return ExecuteNonQuery(sql) > 0;
    }

    /// <summary>
    /// The adapter fills the table while the connection is open, and the returned table is detached
    /// from it.
    /// </summary>
    private System.Data.DataTable GetDataTable(string sql)
    {
        using (SQLiteConnection con = new SQLiteConnection(connectionString))
        {
            con.Open();

            var dt = new System.Data.DataTable();
            (new SQLiteDataAdapter(sql, con)).Fill(dt);
            return dt;
        }
    }
}
