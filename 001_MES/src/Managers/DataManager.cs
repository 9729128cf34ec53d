using MES.Models;

namespace MES.Managers;

public static class DataManager
{
   /// <summary>
   /// Takes the change into value when it holds a T; otherwise value keeps what it had.
   /// </summary>
   public static bool TryCastGet<T>(ObcValueChange obcValueChange, ref ObcValue<T> value)
   {
      if (obcValueChange.Value is not T typedValue)
         return false;

      value = new ObcValue<T>
      {
         Value = typedValue,
         Timestamp = obcValueChange.TimeStamp,
         Quality = obcValueChange.Quality
      };
      return true;
   }
}
