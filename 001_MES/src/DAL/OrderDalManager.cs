/*
 * Static helpers for orders, all going through MesContextManager, so every read and write is
 * limited to the current machine. Create and CreateFakeOrders only stage entities; the caller must
 * call SaveChanges to write them. The lookups return null when nothing matches. CreateFakeOrders
 * builds sequential test orders whose DataJson holds a fixed list of OPC node items.
 */
using MES.Models.DAL;
using System;
using System.Linq;
using System.Text.Json;

namespace MES.DAL
{
  static class OrderDalManager
  {
    public static void Create(MesContextManager db, Order order)
    {
      // Resetting Id to 0 lets the database generate the key and discards any id the caller set.
      // The creation time is taken in UTC.
      order.Id = 0;
      order.CreatedDateTime = DateTime.UtcNow;

      db.Add(order);
    }

    public static Order GetOldestUnfinished(MesContextManager db)
    {
      // "Oldest" means the lowest Id among unfinished orders. The result is null when every order
      // is finished or none exist.
      return db.Orders.Where(x => x.Finished == false).OrderBy(x => x.Id).FirstOrDefault();
    }

    public static Order GetByOrderNumber(MesContextManager db, string orderNumber)
    {
      // The unique index on machine and order number allows at most one match per machine.
      return db.Orders.Where(x => x.OrderNumber == orderNumber).FirstOrDefault();
    }

    /// <summary>
    /// For example, a start of 100 and a count of 3 stages O-100, O-101 and O-102, and their first
    /// item Value is "100", "101" and "102". A count of zero or less stages nothing. Saving numbers
    /// that already exist for this machine is rejected by the unique index.
    /// </summary>
    public static void CreateFakeOrders(MesContextManager db, int startOrderNumber, int count)
    {
      for (int i = 0; i < count; i++)
      {
        var currentId = startOrderNumber + i;

        var order = new Order()
        {
          OrderNumber = $"O-{currentId}", 
          CreatedDateTime = DateTime.UtcNow,
          Finished = false,
          FinishedDateTime = null,
          FinishedDataJson = null,

          DataJson = $$"""
            {
              "Items": [
                {
                  "NodeIdValue": "\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022sOrderNumber\u0022",
                  "NodeIdNamespaceIndex": 3,
                  "Type": 12,
                  "Value": "{{currentId}}"
                },
                {
                  "NodeIdValue": "\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022sVariantName\u0022",
                  "NodeIdNamespaceIndex": 3,
                  "Type": 12,
                  "Value": "Var123"
                },
                {
                  "NodeIdValue": "\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022sIndexName\u0022",
                  "NodeIdNamespaceIndex": 3,
                  "Type": 12,
                  "Value": "Index123"
                },
                {
                  "NodeIdValue": "\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022diAmountToProduce\u0022",
                  "NodeIdNamespaceIndex": 3,
                  "Type": 6,
                  "Value": 1
                },
                {
                  "NodeIdValue": "\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022diAmountProducedOK\u0022",
                  "NodeIdNamespaceIndex": 3,
                  "Type": 6,
                  "Value": 2
                },
                {
                  "NodeIdValue": "\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022diAmountProducedNOK\u0022",
                  "NodeIdNamespaceIndex": 3,
                  "Type": 6,
                  "Value": 3
                },
                {
                  "NodeIdValue": "\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022iInfeedPositionBody1\u0022",
                  "NodeIdNamespaceIndex": 3,
                  "Type": 4,
                  "Value": 4
                },
                {
                  "NodeIdValue": "\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022iInfeedPositionBody2\u0022",
                  "NodeIdNamespaceIndex": 3,
                  "Type": 4,
                  "Value": 5
                }
              ]
            }
            """
        };

        // Each order is only staged here and is not saved.
        db.Add(order);
      }
    }
  }
}
