/*
 * Carries one Ethernet device record (ip, optional port, type dictionary id, settings text and a
 * deleted flag) as a mutable record struct. Its DataAnnotations limits are checked only when a
 * validator is run on it. The constructor and Deconstruct share one nine-value order. Record
 * equality compares all nine properties, so two copies with the same id but a different remark are
 * not equal.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

#nullable enable

/***以太网设备：用于Modbus TCP、TCP/IP通信；实体（记录）***/
namespace MStation.Entities;

/// <summary>
/// 以太网设备：用于Modbus TCP、TCP/IP通信
/// </summary>
public record struct EthernetDevice
{
	/// <summary>
	/// Key marks id as the identity for tools that read the attribute. Required on a non-nullable
	/// int cannot fail, so 0 passes the check; the same holds for type_id.
	/// </summary>
	[DisplayName("主键")]
	[Key]
	[Required(ErrorMessage = "主键不能为空")]
	public int id { readonly get; set; }
    /// <summary>
    /// 名称
    /// </summary>
    [StringLength(20, ErrorMessage = "名称长度不正确")]
    [DisplayName("名称")]
	public string name { readonly get; set; }
    /// <summary>
    /// 类型数据字典id
    /// </summary>
    [Required(ErrorMessage = "类型数据字典id不能为空")]
    [DisplayName("类型数据字典id")]
	public int type_id { readonly get; set; }
    /// <summary>
    /// ip
    /// </summary>
    [Required(ErrorMessage = "ip不能为空"), StringLength(20, ErrorMessage = "ip长度不正确")]
    [DisplayName("ip")]
	public string ip { readonly get; set; }
    /// <summary>
    /// 端口
    /// </summary>
    [DisplayName("端口")]
	public int? port { readonly get; set; }
    /// <summary>
    /// 拓展配置
    /// </summary>
    [StringLength(2000, ErrorMessage = "拓展配置长度不正确")]
    [DisplayName("拓展配置")]
	public string? settings { readonly get; set; }
    /// <summary>
    /// 排序
    /// </summary>
    [DisplayName("排序")]
	public int? sort { readonly get; set; }
    /// <summary>
    /// 备注
    /// </summary>
    [StringLength(255, ErrorMessage = "备注长度不正确")]
    [DisplayName("备注")]
	public string? remark { readonly get; set; }
    /// <summary>
    /// 逻辑删除：0-正常；1-删除（放回收站）
    /// </summary>
    [DisplayName("逻辑删除：0-正常；1-删除（放回收站）")]
	public int deleted { readonly get; set; }

    
    /// <summary>
    /// 以参数初始化
    /// </summary>
    public EthernetDevice(int id, string name, int type_id, string ip, int? port, string? settings, int? sort, string? remark, int deleted)
    {
        // Values are stored as given with no range check. A deleted value other than 0 or 1 is
        // kept, and a null or empty ip is held until a validator rejects it.
        this.id = id;
        this.name = name;
        this.type_id = type_id;
        this.ip = ip;
        this.port = port;
        this.settings = settings;
        this.sort = sort;
        this.remark = remark;
        this.deleted = deleted;
    }

    /// <summary>
    /// 解构为各字段
    /// </summary>
    public readonly void Deconstruct(out int id, out string name, out int type_id, out string ip, out int? port, out string? settings, out int? sort, out string? remark, out int deleted)
    {
        // The order matches the constructor, so the nine deconstructed values can be passed
        // straight back to rebuild an equal copy.
        id = this.id;
        name = this.name;
        type_id = this.type_id;
        ip = this.ip;
        port = this.port;
        settings = this.settings;
        sort = this.sort;
        remark = this.remark;
        deleted = this.deleted;
    }
}
