/*
 * Checks ImageInfo with two xUnit facts: setting Offset shifts DateTaken and raises
 * PropertyChanged for Offset and then DateTaken, and a DateTime converted to a FILETIME and back
 * keeps its value when the low half's sign bit is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using Xunit;

namespace WellaRel.SyncPics.Tests
{
  public class ImageInfoTests
  {
    [Fact]
    public void OffsetShiftsDateTakenAndAnnouncesBoth()
    {
      var info = new ImageInfo();
      var names = new List<string>();
      info.PropertyChanged += (sender, e) => names.Add(e.PropertyName);

      info.Offset = TimeSpan.FromHours(3);

      Assert.Equal(DateTime.MinValue.AddHours(3), info.DateTaken);
      Assert.Equal(new[] { "Offset", "DateTaken" }, names);
    }

    [Fact]
    public void FiletimeRoundTripsWithNegativeLowHalf()
    {
      // 0x01D2345680000001 has its top low-half bit set, so the low half is negative as an int.
      var date = DateTime.FromFileTimeUtc(0x01D2345680000001L);

      FILETIME fileTime = ImageInfo.DateTimeToFiletime(date);

      Assert.Equal(0x01D23456, fileTime.dwHighDateTime);
      // The cast is unchecked because 0x80000001 exceeds int.MaxValue, so the field holds those
      // bits as a negative int.
      Assert.Equal(unchecked((int)0x80000001), fileTime.dwLowDateTime);
      Assert.Equal(date, ImageInfo.FiletimeToDateTime(fileTime));
    }
  }
}
