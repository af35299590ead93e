/*
 * Describes a column, or a property inside a JSON column, and renders it both as an SQL expression
 * and as a named parameter.
 */
namespace Sellevan.Core.Data
{
    public abstract class DatabaseField
    {
        public string FieldName { get; set; }
        public string JsonProperty { get; set; }

        public string Parameter
        {
            // With FieldName data and JsonProperty price this gives @price; without a JsonProperty
            // it gives @data.
            get { return "@" + (string.IsNullOrWhiteSpace(JsonProperty) ? FieldName : JsonProperty); }
        }

        public string BuildPropertyString()
        {
            if (!string.IsNullOrWhiteSpace(JsonProperty))
            {
                // For the same example this yields json_extract(data, '$.price').
                return string.Format("json_extract({0}, '$.{1}')", FieldName, JsonProperty);
            }

            return FieldName;
        }
    }
}
