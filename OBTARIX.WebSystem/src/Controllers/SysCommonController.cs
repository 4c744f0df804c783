/*
 * Provides utility endpoints for authenticated callers. One finds an enum by its simple name among
 * loaded assemblies and returns its options. Two render text as a QR code PNG, returned either as
 * a file or as a data URI. The last lists configuration section types, each with a
 * default-constructed instance.
 */
using OBTARIX.WebCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using QRCoder;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace OBTARIX.WebSystem.Controllers;

/// <summary>
/// 公共
/// </summary>
[Authorize]
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
public class SysCommonController : GeneralController
{
    [HttpGet]
    public EnumOption[] GetEnum([FromQuery][Required] string enumName)
    {
        Type? enumType = null;
        var enums = Utils.GetTypesFromLoadedAssemblies();
        foreach (var e in enums)
        {
            if (e.IsEnum)
            {
                // The first enum whose simple Name matches case-sensitively wins, so two enums
                // sharing a name in different namespaces resolve to whichever is enumerated first.
                if (e.Name == enumName)
                {
                    enumType = e;
                    break;
                }
            }
        }
        enumType.ThrowIfNull($"找不到名为 {enumName} 的枚举类型");
        return enumType!.GetEnumOptions();
    }

    /// <summary>
    /// 生成二维码（PNG图片）
    /// </summary>
    /// <param name="value">二维码内容</param>
    /// <returns></returns>
    [HttpGet]
    public FileContentResult GenQR([FromQuery][Required] string value)
    {
        using var qrGen = new QRCoder.QRCodeGenerator();
        // Error correction level Q lets a code still be read with roughly a quarter of it damaged.
        using var qrCodeData = qrGen.CreateQrCode(value, QRCoder.QRCodeGenerator.ECCLevel.Q, false, false, QRCoder.QRCodeGenerator.EciMode.Default);
        using var qrCode = new PngByteQRCode(qrCodeData);
        // Twenty pixels per module, with the surrounding quiet zone drawn so scanners can find the
        // edges.
        var qrGraphic = qrCode.GetGraphic(20, drawQuietZones: true);
        return File(qrGraphic, "image/png");
    }

    /// <summary>
    /// 生成二维码（Base64返回）
    /// </summary>
    /// <param name="value">二维码内容</param>
    /// <returns></returns>
    [HttpGet]
    public string GenQRToBase64([FromQuery][Required] string value)
    {
        using var qrGen = new QRCoder.QRCodeGenerator();
        using var qrCodeData = qrGen.CreateQrCode(value, QRCoder.QRCodeGenerator.ECCLevel.Q, false, false, QRCoder.QRCodeGenerator.EciMode.Default);
        using var qrCode = new PngByteQRCode(qrCodeData);
        var qrGraphic = qrCode.GetGraphic(20, drawQuietZones: true);
        var base64 = Convert.ToBase64String(qrGraphic);
        // Prefixed as a data URI so the result can be used directly as an image source.
        return $"data:image/png;base64,{base64}";
    }

    /// <summary>
    /// 获取配置段列表
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    public Dictionary<string, object> GetConfigSection()
    {
        List<Type> sectionTypeList = AppDomain.CurrentDomain.GetAssemblies().SelectMany(assembly =>
                                                      assembly.GetTypes().Where(p => p.GetCustomAttribute<ConfigSectionNameAttribute>() is not null)).ToList();
        Dictionary<string, object> kvs = [];
        foreach (var t in sectionTypeList)
        {
            var at = t.GetCustomAttribute<ConfigSectionNameAttribute>()!;
            // Each instance comes from the parameterless constructor, so the values are class
            // defaults rather than loaded configuration; a later type with the same SectionName
            // overwrites an earlier one, and a type lacking such a constructor makes
            // CreateInstance throw.
            kvs[at.SectionName] = Activator.CreateInstance(t)!;
        }
        return kvs;
    }
}
