using Opc.UaFx;
using OpcUA.Common;

namespace MES.Tests;

public class ComplexNodeTests
{
   // Two items with the same identifier, in namespaces 2 (Int16) and 3 (Float).
   private const string Layout = """{"Items":[{"NodeIdValue":"a","NodeIdNamespaceIndex":2,"Type":4},{"NodeIdValue":"a","NodeIdNamespaceIndex":3,"Type":10}]}""";

   private sealed class Values : ComplexNodeWithValues
   {
      public void Set(OpcNodeId tag, object value) => SetValue(tag, value);
   }

   [Fact]
   public void SetValueAndCreateFromJson_TellEqualIdentifiersInOtherNamespacesApart()
   {
      var layout = ComplexNode.CreateFromJson(Layout)!;
      var values = ComplexNodeWithValues.CreateFrom(layout, () => new Values());

      values.Set(new OpcNodeId("a", 3), 1.5f);
      Assert.Equal(new object[] { (short)0, 1.5f }, values.Items.Select(item => item.Value));

      var stored = ComplexNodeWithValues.CreateFromJson(values.ToJson(), layout)!;
      Assert.Equal(new object[] { (short)0, 1.5f }, stored.Items.Select(item => item.Value));
   }
}
