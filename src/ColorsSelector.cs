/*
 * Holds a fixed palette of 24 colors, parsed once from ARGB hex strings in the static constructor,
 * and a matching list of solid brushes built from them in the same order, so MyBrushes[i] paints
 * MyColors[i].
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace WellaRel.SyncPics
{
  public static class ColorsSelector
  {
    /// <summary>
    /// Palette in a fixed order. The readonly modifier fixes only the list reference, not its
    /// contents.
    /// </summary>
    public static readonly List<Color> MyColors;
    public static readonly List<SolidColorBrush> MyBrushes;
    static ColorsSelector()
    {
      // The leading FF of each string is the alpha channel, so every color is fully opaque.
      MyColors = new List<Color>
      {
        (Color)ColorConverter.ConvertFromString("#FF386192"),
        (Color)ColorConverter.ConvertFromString("#FF953937"),
        (Color)ColorConverter.ConvertFromString("#FF769140"),
        (Color)ColorConverter.ConvertFromString("#FF614A7D"),
        (Color)ColorConverter.ConvertFromString("#FF35849A"),
        (Color)ColorConverter.ConvertFromString("#FFC17230"),
        (Color)ColorConverter.ConvertFromString("#FF4575AF"),
        (Color)ColorConverter.ConvertFromString("#FFB24643"),
        (Color)ColorConverter.ConvertFromString("#FF8EAD4E"),
        (Color)ColorConverter.ConvertFromString("#FF419FB8"),
        (Color)ColorConverter.ConvertFromString("#FF745995"),
        (Color)ColorConverter.ConvertFromString("#FFE6883B"),
        (Color)ColorConverter.ConvertFromString("#FF7997C5"),
        (Color)ColorConverter.ConvertFromString("#FFC87978"),
        (Color)ColorConverter.ConvertFromString("#FFAAC47E"),
        (Color)ColorConverter.ConvertFromString("#FF9785B0"),
        (Color)ColorConverter.ConvertFromString("#FF77B7CD"),
        (Color)ColorConverter.ConvertFromString("#FFF6A573"),
        (Color)ColorConverter.ConvertFromString("#FFB0BFD8"),
        (Color)ColorConverter.ConvertFromString("#FFD9B1B0"),
        (Color)ColorConverter.ConvertFromString("#FFC8D7B3"),
        (Color)ColorConverter.ConvertFromString("#FFBEB6CC"),
        (Color)ColorConverter.ConvertFromString("#FFB0D0DC"),
        (Color)ColorConverter.ConvertFromString("#FFF6B18A")
      };
      MyBrushes = new List<SolidColorBrush>();
      // Runs after MyColors is filled, so both lists have the same length and the same index
      // order.
      foreach (Color color in MyColors)
      {
        MyBrushes.Add(new SolidColorBrush(color));
      }
    }
  }
}
