namespace MStation.Entities;

/// <param name="parent_id">父字典ID</param>
/// <param name="name">名称</param>
/// <param name="model">列表渲染时用到的模版名称</param>
/// <param name="code">代码</param>
/// <param name="sort">排序</param>
/// <param name="remark">备注</param>
public record struct Dictionary(long id, long parent_id, string name, string model, string code, long? sort, string remark);
