/*
 * Holds the nine device fields of EthernetDevice plus a type name and code and a parent type id,
 * name and code, all in a mutable record struct whose DataAnnotations limits apply only when a
 * validator runs. The five extra values are plain settable properties, and nothing here derives
 * them from type_id, so they agree with it only if whoever fills the struct keeps them consistent.
 * The constructor and Deconstruct share one fourteen-value order, which places sort before
 * settings, unlike EthernetDevice. Equality compares all fourteen properties.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

#nullable enable

/***以太网设备：用于Modbus TCP、TCP/IP通信；视图实体（记录）***/
namespace MStation.Entities;

/// <summary>
/// 以太网设备：用于Modbus TCP、TCP/IP通信
/// </summary>
public record struct EthernetDeviceV
{
	/// <summary>
	/// As in EthernetDevice, Required cannot fail on the int id or type_id. By contrast, a
	/// validator rejects ip when it is null, empty or whitespace-only.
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
    /// 排序
    /// </summary>
    [DisplayName("排序")]
	public int? sort { readonly get; set; }
    /// <summary>
    /// 拓展配置
    /// </summary>
    [StringLength(2000, ErrorMessage = "拓展配置长度不正确")]
    [DisplayName("拓展配置")]
	public string? settings { readonly get; set; }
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
    /// 类型
    /// </summary>
    [StringLength(50, ErrorMessage = "类型长度不正确")]
    [DisplayName("类型")]
	public string? type_name { readonly get; set; }
    /// <summary>
    /// 类型标识符
    /// </summary>
    [StringLength(30, ErrorMessage = "类型标识符长度不正确")]
    [DisplayName("类型标识符")]
	public string? type_code { readonly get; set; }
    /// <summary>
    /// 主类型id：保存有多条数据时的主记录id
    /// </summary>
    [DisplayName("主类型id：保存有多条数据时的主记录id")]
	public int? parent_type_id { readonly get; set; }
    /// <summary>
    /// 主类型
    /// </summary>
    [StringLength(50, ErrorMessage = "主类型长度不正确")]
    [DisplayName("主类型")]
	public string? parent_type_name { readonly get; set; }
    /// <summary>
    /// 主类型标识符
    /// </summary>
    [StringLength(30, ErrorMessage = "主类型标识符长度不正确")]
    [DisplayName("主类型标识符")]
	public string? parent_type_code { readonly get; set; }

    
    /// <summary>
    /// 以参数初始化
    /// </summary>
    public EthernetDeviceV(int id, string name, int type_id, string ip, int? port, int? sort, string? settings, string? remark, int deleted, string? type_name, string? type_code, int? parent_type_id, string? parent_type_name, string? parent_type_code)
    {
        // Because sort comes before settings here, positional arguments copied from an
        // EthernetDevice call must swap those two. Their types differ (int? and string?), so a
        // mismatch between typed values fails to compile instead of storing a value in the wrong
        // field.
        this.id = id;
        this.name = name;
        this.type_id = type_id;
        this.ip = ip;
        this.port = port;
        this.sort = sort;
        this.settings = settings;
        this.remark = remark;
        this.deleted = deleted;
        // The five type values are stored as given. Leaving them null is allowed, since each one
        // is nullable and none is Required.
        this.type_name = type_name;
        this.type_code = type_code;
        this.parent_type_id = parent_type_id;
        this.parent_type_name = parent_type_name;
        this.parent_type_code = parent_type_code;
    }

    /// <summary>
    /// 解构为各字段
    /// </summary>
    public readonly void Deconstruct(out int id, out string name, out int type_id, out string ip, out int? port, out int? sort, out string? settings, out string? remark, out int deleted, out string? type_name, out string? type_code, out int? parent_type_id, out string? parent_type_name, out string? parent_type_code)
    {
        // The outputs mirror the constructor order, so deconstructing and passing the fourteen
        // values back rebuilds an equal instance. Pulling out only the device fields still needs
        // fourteen targets or discards.
        id = this.id;
        name = this.name;
        type_id = this.type_id;
        ip = this.ip;
        port = this.port;
        sort = this.sort;
        settings = this.settings;
        remark = this.remark;
        deleted = this.deleted;
        type_name = this.type_name;
        type_code = this.type_code;
        parent_type_id = this.parent_type_id;
        parent_type_name = this.parent_type_name;
        parent_type_code = this.parent_type_code;
    }
}
