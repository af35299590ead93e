/*
 * Holds a DisplayLicence flag and a list of Component entries, serialized inside Data under
 * WebComponents; the list starts empty rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

public class ProductWebComponents
{
    public ProductWebComponents()
    {
        ComponentList = new List<Component>();
    }


    public bool DisplayLicence { get; set; }


    [JsonProperty(nameof(ComponentList))]
    public List<Component> ComponentList { get; set; }
}
