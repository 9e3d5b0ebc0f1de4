/*
 * Holds one dictionary row with extra p_ and pp_id columns as a mutable record struct. Its length
 * and Required rules are DataAnnotations attributes that take effect only when a validator is run
 * over the value. The constructor and Deconstruct use the same thirteen-value order, and record
 * equality compares all thirteen properties.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

#nullable enable

/***数据字典表视图实体（记录）***/
namespace MStation.Entities;

/// <summary>
/// 数据字典表视图
/// </summary>
public record struct DictionaryV
{
	/// <summary>
	/// These are non-nullable longs with no Required check, so new DictionaryV() or default leaves
	/// them at 0.
	/// </summary>
	[DisplayName("主键")]
	public long id { readonly get; set; }
	[DisplayName("父级ID")]
	public long parent_id { readonly get; set; }
    /// <summary>
    /// 字典名
    /// </summary>
    [Required(ErrorMessage = "名称不能为空"), StringLength(50, ErrorMessage = "名称长度不正确")]
    [DisplayName("名称")]
	public string name { readonly get; set; }
    /// <summary>
    /// 模块
    /// </summary>
    [StringLength(20, ErrorMessage = "模块长度不正确")]
    [DisplayName("模块")]
	public string model { readonly get; set; }
    /// <summary>
    /// 标识符
    /// </summary>
    [StringLength(30, ErrorMessage = "标识符长度不正确")]
    [DisplayName("标识符")]
	public string code { readonly get; set; }
    /// <summary>
    /// 排序
    /// </summary>
    [DisplayName("排序")]
	public long? sort { readonly get; set; }
    /// <summary>
    /// 备注
    /// </summary>
    [StringLength(255, ErrorMessage = "备注长度不正确")]
    [DisplayName("备注")]
	public string remark { readonly get; set; }
    [StringLength(255, ErrorMessage = "长度不正确")]
    [DisplayName("")]
	public string display_name { readonly get; set; }
    /// <summary>
    /// full_sort allows 225 characters, not the 255 allowed for remark and display_name.
    /// </summary>
    [StringLength(225, ErrorMessage = "长度不正确")]
    [DisplayName("")]
	public string full_sort { readonly get; set; }
	[DisplayName("")]
	public long? p_id { readonly get; set; }
	/// <summary>
	/// p_name and p_code have the same 50 and 30 limits as name and code, but p_name is not
	/// Required, so a null p_name passes validation.
	/// </summary>
	[StringLength(50, ErrorMessage = "名称长度不正确")]
    [DisplayName("名称")]
	public string p_name { readonly get; set; }
	[StringLength(30, ErrorMessage = "标识符长度不正确")]
    [DisplayName("标识符")]
	public string p_code { readonly get; set; }
	[DisplayName("")]
	public long? pp_id { readonly get; set; }

    
    /// <summary>
    /// 以参数初始化
    /// </summary>
    public DictionaryV(long id, long parent_id, string name, string model, string code, long? sort, string remark, string display_name, string full_sort, long? p_id, string p_name, string p_code, long? pp_id)
    {
        // Each property takes the parameter of the same name. The implicit parameterless
        // constructor still exists, so new DictionaryV() leaves every string null despite the
        // non-nullable annotations.
        this.id = id;
        this.parent_id = parent_id;
        this.name = name;
        this.model = model;
        this.code = code;
        this.sort = sort;
        this.remark = remark;
        this.display_name = display_name;
        this.full_sort = full_sort;
        this.p_id = p_id;
        this.p_name = p_name;
        this.p_code = p_code;
        this.pp_id = pp_id;
    }

    /// <summary>
    /// 解构为各字段
    /// </summary>
    public readonly void Deconstruct(out long id, out long parent_id, out string name, out string model, out string code, out long? sort, out string remark, out string display_name, out string full_sort, out long? p_id, out string p_name, out string p_code, out long? pp_id)
    {
        // The order matches the constructor, so var (id, parent_id, name, ...) = row needs
        // thirteen targets, with _ for the unwanted ones.
        id = this.id;
        parent_id = this.parent_id;
        name = this.name;
        model = this.model;
        code = this.code;
        sort = this.sort;
        remark = this.remark;
        display_name = this.display_name;
        full_sort = this.full_sort;
        p_id = this.p_id;
        p_name = this.p_name;
        p_code = this.p_code;
        pp_id = this.pp_id;
    }
}
