namespace MStation.Entities;

/// <param name="name">巡航任务名称</param>
/// <param name="routes">路线</param>
/// <param name="sort">排序</param>
/// <param name="remark">备注</param>
/// <param name="deleted">是否删除</param>
public record struct CruiseTask(long id, string name, string routes, long? sort, string remark, long deleted);
