namespace MStation.Entities;

/// <param name="guid">guid</param>
/// <param name="task_id">任务id</param>
/// <param name="begin">任务开始时间</param>
/// <param name="end">任务结束时间</param>
/// <param name="log">巡航记录</param>
/// <param name="video">巡航视频</param>
/// <param name="deleted">是否删除</param>
public record struct CruiseHistory(long id, string guid, long task_id, string begin, string? end, string log, string video, long deleted);
