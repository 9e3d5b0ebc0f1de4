/*
 * Maps entity type names to SQLite tables and runs generic list, fetch, update, insert and
 * soft-delete statements on them. GetTableName checks a type name against a letters, digits and
 * underscore pattern and derives the table name, while GetType finds the matching class in
 * MStation.Entities for typed reads. Update and Append take Base64-encoded JSON and decode it into
 * a dictionary. They build SQL text from the keys that look like identifiers, skipping id.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using MShared.Common;
using MStation.Entities;
using MStation.LocalData;

namespace MStation.Features
{
  public class DBEntityHelper
  {
    private readonly SQLiteConnector dbc;

    public DBEntityHelper(string path)
    {
      var dsn = "Data Source=" + path + ";Pooling=true;FailIfMissing=false;";
      this.dbc = new SQLiteConnector(dsn);
    }

    public DBEntityHelper(SQLiteConnector dbc)
    {
      this.dbc = dbc;
    }

    public Object? List(string type)
    {
      string tn = GetTableName(type);
      var entityType = GetType(type);

      // GetType runs even for the four named cases, so an unknown type name throws before any
      // query.
      Object? data = (type) switch
      {
        "Dictionary" => this.dbc.Query<Dictionary>($"select * from {tn}"),
        "DictionaryV" => this.dbc.Query<DictionaryV>($"select * from {tn} order by full_sort"),
        "PresetPoint" => this.dbc.Query<PresetPoint>($"select * from {tn} where deleted=0 order by camera_id, point_id"),
        "PresetPointV" => this.dbc.Query<PresetPointV>($"select * from {tn} where deleted=0 order by camera_id, point_id"),
        _ => this.dbc.Query(entityType, $"select * from {tn} where deleted=0 order by sort"),
      };
      return data;
    }

    /// <summary>
    /// 查询单个实体
    /// </summary>
    public Object? QueryOne(string type, int id)
    {
      string tn = GetTableName(type);
      var entityType = GetType(type);
      // id is an int, so the where clause can only hold a number.
      var item = dbc.QueryOne(entityType, $"select * from {tn} where id={id}");
      return item;
    }

    /// <summary>
    /// 更新单个实体
    /// </summary>
    public bool Update(string type, int id, string data)
    {
      data = Security.Base64Decode(data);

      // #1 字符串解析为字典
      // eg.1 {"id":101,"name":"测试","path":"./"}
      // eg.2 {"id":11,"name":"防区01","begin":10,"end":15}
      var dict = JsonSerializer.Deserialize<Dictionary<string, object?>>(data) ?? new Dictionary<string, object?>();
      // An empty object, or one with only id or unusable keys, ends in the same exception.
      if (dict.Count > 0)
      {
        // #2 生成SQL语句
        var assignments = GetAssignments(dict);
        if (assignments == "") throw new Exception("参数无法解析.");

        string tn = GetTableName(type);

        var sql = $"update {tn} set {assignments} where id={id}";

        // #3 执行SQL语句
        return this.dbc.ExecuteNonQuery(sql) > 0;
      }
      else throw new Exception("参数无法解析.");
    }

    /// <summary>
    /// 添加实体
    /// </summary>
    public bool Append(string type, string data)
    {
      data = Security.Base64Decode(data);
      var dict = JsonSerializer.Deserialize<Dictionary<string, object?>>(data) ?? new Dictionary<string, object?>();
      // GetNamesAndValues returns false when no usable key remains, which leads to the exception
      // below.
      if (dict.Count > 0 && GetNamesAndValues(dict, out var names, out var values))
      {
        string tn = GetTableName(type);
        var sql = $"insert into {tn}({names}) values({values})";

        return this.dbc.ExecuteNonQuery(sql) > 0;
      }
      throw new Exception("参数data无效.");
    }

    /// <summary>
    /// 删除单个实体
    /// </summary>
    public bool Delete(string type, int id)
    {
      // Soft delete: the row stays, and the deleted=0 filters in List hide it, except for
      // Dictionary and DictionaryV.
      var sql = $"update {GetTableName(type)} set deleted=1 where id={id}";
      return this.dbc.ExecuteNonQuery(sql) > 0;
    }

    /// <summary>
    /// 获取实体类对应的表名
    /// tb_名
    /// </summary>
    private string GetTableName(string type)
    {
      if (!Regex.IsMatch(type, "^[A-Za-z0-9_]*$")) { throw new Exception("无效的实体类名" + type); }
      var v = type.EndsWith('V');
      type = type.Replace("RS485", "Rs485");
      type = type.Remove(v ? type.Length - 1 : type.Length);
      // Example: "PresetPointV" ends in V, loses it to "PresetPoint", gets "_Preset_Point", is
      // lowercased and prefixed to "vw_preset_point"; the RS485 rewrite keeps "RS" from becoming
      // "_r_s".
      var tn = new Regex("[A-Z]").Replace(type, @"_$0").ToLower();
      return (v ? "vw" : "tb") + tn;
    }

    /// <summary>
    /// 获取实体类类型
    /// </summary>
    private Type GetType(string type)
    {
      var fullname = "MStation.Entities." + type;
      // Searched in the assembly that holds Dictionary, so only entity classes compiled there are
      // found.
      var clazz = Assembly.GetAssembly(typeof(Dictionary))?.GetType(fullname);
      if (clazz == null) { throw new Exception("无效的实体类名" + type); }
      return clazz;
    }

    private string GetAssignments(Dictionary<string, object?> dict)
    {
      var names = "";
      foreach (var item in dict)
      {
        // Keys that are not identifiers are dropped silently and id is never assigned;
        // {"name":"a'b","begin":10} becomes name='a''b', begin=10.
        if (item.Key != "id" && Regex.IsMatch(item.Key, "^[A-Za-z_][A-Za-z0-9_]*$"))
        {
          // String, object and array values are quoted with single quotes doubled; numbers,
          // booleans and null are emitted raw, and a null value becomes SQL null.
          var value = (item.Value != null && ((JsonElement)item.Value).ValueKind is JsonValueKind.String or JsonValueKind.Object or JsonValueKind.Array)
            ? ("'" + ((item.Value?.ToString()) ?? "").Replace("'", "''")) + "'"
            : (item.Value?.ToString() ?? "null");
          names += (names == "" ? "" : ", ") + item.Key + "=" + value;
        }
      }
      return names;
    }

    /// <summary>
    /// 解析得到名称字符串和值字符串
    /// </summary>
    private bool GetNamesAndValues(Dictionary<string, object?> dict, out string names, out string values)
    {
      names = values = "";
      foreach (var item in dict)
      {
        if (item.Key != "id" && Regex.IsMatch(item.Key, "^[A-Za-z_][A-Za-z0-9_]*$"))
        {
          names += (names == "" ? "" : ", ") + item.Key;
          var value = (item.Value != null && ((JsonElement)item.Value).ValueKind is JsonValueKind.String or JsonValueKind.Object or JsonValueKind.Array)
            ? ("'" + ((item.Value?.ToString()) ?? "").Replace("'", "''")) + "'"
            : (item.Value?.ToString() ?? "null");
          values += (values == "" ? "" : ", ") + value;
        }
      }
      // False when no usable key remains, which Append turns into an exception.
      return names.Length > 0;
    }
  }
}
