using Newtonsoft.Json.Linq;
using Org.Eclipse.Tahu.Protobuf;

namespace TalroTix.Sparkplug;

/// <summary>
/// Converts a decoded Sparkplug metric value into a JSON token. A scalar becomes a bare JSON
/// scalar, a DataSet becomes a <c>{ "columns": [...], "types": [...], "rows": [[...]] }</c>
/// object and a Template an object of its parameters and member metrics, so downstream rules
/// can read structured metrics without any Sparkplug knowledge.
/// </summary>
public static class SparkplugValueJson
{
  public static JToken ToToken(object? value)
  {
    if (value is null) return JValue.CreateNull();
    if (value is SparkplugDataSet ds) return DataSetToken(ds);
    if (value is SparkplugTemplate tpl) return TemplateToken(tpl);
    // Anything that is not a data set or template is serialised with default Newtonsoft
    // conversion.
    return JToken.FromObject(value);
  }

  private static JObject DataSetToken(SparkplugDataSet ds)
  {
    var columns = new JArray();
    foreach (var c in ds.Columns) columns.Add(c);
    var types = new JArray();
    // Type codes are shown by their DataType enum name; a code outside the enum prints as its
    // number.
    foreach (var t in ds.Types) types.Add(((DataType)(int)t).ToString());
    var rows = new JArray();
    foreach (var row in ds.Rows)
    {
      var jr = new JArray();
      // Cells go through ToToken again, so nested data sets or templates inside a row are
      // converted too.
      foreach (var cell in row) jr.Add(ToToken(cell));
      rows.Add(jr);
    }
    return new JObject { ["columns"] = columns, ["types"] = types, ["rows"] = rows };
  }

  private static JObject TemplateToken(SparkplugTemplate tpl)
  {
    var parameters = new JObject();
    foreach (var p in tpl.Parameters)
      if (!string.IsNullOrEmpty(p.Name)) parameters[p.Name!] = ToToken(p.Value);
    var members = new JObject();
    foreach (var m in tpl.Metrics)
      if (!string.IsNullOrEmpty(m.Name))
        members[m.Name!] = new JObject
        {
          ["value"]   = ToToken(m.Value),
          ["type"]    = ((DataType)(int)m.DataType).ToString(),
          ["quality"] = m.IsNull ? "BAD" : "GOOD"
        };
    return new JObject
    {
      ["version"]       = tpl.Version,
      ["template_ref"]  = tpl.TemplateRef,
      ["is_definition"] = tpl.IsDefinition,
      ["parameters"]    = parameters,
      ["metrics"]       = members
    };
  }
}
