/*
 * Checks the Resources class: two known strings match, one of them formatted with 3 and 7, and
 * reflection then confirms that every public static string property returns a non-null value.
 */
using System.Reflection;
using WellaRel.SyncPics.Properties;
using Xunit;

namespace WellaRel.SyncPics.Tests
{
  public class ResourcesTests
  {
    [Fact]
    public void ServesEveryStringOfTheResx()
    {
      Assert.Equal("(Unknown)", Resources.UnknownCamera);
      Assert.Equal("3 of 7 Images Loaded...", string.Format(Resources.LoadedNImages, 3, 7));
      foreach (PropertyInfo property in typeof(Resources).GetProperties(BindingFlags.Public | BindingFlags.Static))
      {
        if (property.PropertyType == typeof(string))
        {
          Assert.NotNull(property.GetValue(null));
        }
      }
    }
  }
}
