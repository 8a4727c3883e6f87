/*
 * Wraps one JPEG file for display and for date correction. The constructor decodes a thumbnail 75
 * pixels high into Source, turns it by the EXIF orientation, and reads the taken date, camera
 * model and comment from the first frame's metadata. DateTaken is that stored date plus Offset,
 * and setting Offset raises change notifications for both properties. Save decodes the file again,
 * writes the shifted date into a copy of its metadata, encodes the result to a temporary file
 * beside it, deletes the original and moves the copy into its place. The FILETIME helpers and the
 * SystemTime struct convert between DateTime and Win32 time formats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WellaRel.SyncPics.Properties;

namespace WellaRel.SyncPics
{
  public class ImageInfo : ObservableModel
  {
    /// <summary>
    /// Metadata query paths into the APP1 IFD and EXIF block; 306, 36867 and 36868 are the
    /// TIFF/EXIF tag numbers for DateTime, DateTimeOriginal and DateTimeDigitized.
    /// </summary>
    public const string DATE_TAKEN = "/app1/ifd/{ushort=306}";
    public const string ORIGINAL_DATE = "/app1/ifd/exif/{ushort=36867}";
    public const string DIGITIZED_DATE = "/app1/ifd/exif/{ushort=36868}";

    /// <summary>
    /// GPS sub-IFD queries; EXIF GPS tags 1 to 4 are latitude reference, latitude, longitude
    /// reference and longitude.
    /// </summary>
    public const string LATITUDE = "/app1/ifd/gps/subifd:{ulong=2}";
    public const string LONGITUDE = "/app1/ifd/gps/subifd:{ulong=4}";
    public const string NORTH_OR_SOUTH = "/app1/ifd/gps/subifd:{char=1}";
    public const string EAST_OR_WEST = "/app1/ifd/gps/subifd:{char=3}";
    public const string GPS_VERSION = "/app1/ifd/gps/";

    /// <summary>
    /// Keyword and rating query paths in the IPTC, XMP and IFD blocks.
    /// </summary>
    public const string KEYWORDS_IPTC = "/app13/irb/8bimiptc/iptc/keywords";
    public const string KEYWORDS_XMP1 = "/xmp/<xmpbag>dc:subject";
    public const string KEYWORDS_XMP2 = "/xmp/<xmpbag>MicrosoftPhoto:LastKeywordXMP";
    public const string KEYWORDS_XMP3 = "/xmp/<xmpbag>MicrosoftPhoto:LastKeywordIPTC";
    public const string KEYWORDS_IFD1 = "/app1/ifd/{ushort=18247}";
    public const string KEYWORDS_IFD2 = "/app1/ifd/{ushort=40094}";

    public const string RATING_IFD = "/app1/ifd/{ushort=18246}";
    public const string RATING_XMP = "/xmp/xmp:Rating";

    /// <summary>
    /// Unrotated thumbnail; it stays the source of any rotated TransformedBitmap placed in Source.
    /// </summary>
    private readonly BitmapImage _bitmapImage;
    /// <summary>
    /// Date read from the file, or DateTime.MinValue when the file has none; it is only set in the
    /// constructor.
    /// </summary>
    private readonly DateTime _dateTaken;
    private List<CameraInfo> _cameraModels;

    /// <summary>
    /// Win32 call that fills a SystemTime, whose field layout matches SYSTEMTIME.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FileTimeToSystemTime([In] ref FILETIME lpFileTime, out SystemTime lpSystemTime);

    public FileInfo FileInfo { get; private set; }

    /// <summary>
    /// Starts at zero, so DateTaken equals the file's own date until Offset is set.
    /// </summary>
    private TimeSpan _offset = TimeSpan.Zero;

    /// <summary>
    /// Leaves FileInfo and Source null, so ToString returns an empty string and Save cannot be
    /// called on such an instance.
    /// </summary>
    public ImageInfo()
    {
    }

    public ImageInfo(FileInfo fileInfo)
    {
      if (fileInfo == null) throw new ArgumentNullException("fileInfo");
      FileInfo = fileInfo;
      _bitmapImage = new BitmapImage();
      // IgnoreImageCache makes WPF read the file from disk rather than reuse a cached decode, and
      // OnLoad reads the whole file at EndInit, so the file is not held open afterwards. Only the
      // height is set, so the width scales to keep the aspect ratio.
      _bitmapImage.BeginInit();
      _bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
      _bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
      _bitmapImage.UriSource = new Uri(FileInfo.FullName);
      _bitmapImage.DecodePixelHeight = 75;
      _bitmapImage.EndInit();
      Source = _bitmapImage;

      // A second, full decoder is opened only to read metadata; the file must be a JPEG.
      var decoder = new JpegBitmapDecoder(new Uri(FileInfo.FullName),
                                          BitmapCreateOptions.PreservePixelFormat,
                                          BitmapCacheOption.OnLoad);
      BitmapFrame bitmapFrame = decoder.Frames[0];

      // Defaults that stay in place when the file has no metadata or lacks a field.
      _dateTaken = DateTime.MinValue;
      CameraModel = Properties.Resources.UnknownCamera;
      var metadata = bitmapFrame.Metadata as BitmapMetadata;
      if (metadata != null)
      {
        if (metadata.DateTaken != null)
        {
          // DateTime.Parse uses the current culture; a string it cannot read throws
          // FormatException out of the constructor.
          _dateTaken = DateTime.Parse(metadata.DateTaken);
        }
        if (metadata.CameraModel != null)
        {
          CameraModel = metadata.CameraModel;
        }
        if (metadata.Comment != null)
        {
          Comment = metadata.Comment;
        }
        // EXIF orientation 6, 3 and 8 need a turn of 90, 180 and 270 degrees clockwise for
        // display. Value 1 and the mirrored values fall through and leave the thumbnail unrotated.
        if (metadata.ContainsQuery("System.Photo.Orientation"))
        {
          object orientation = metadata.GetQuery("System.Photo.Orientation");
          // GetQuery returns object, so a value that is not a ushort is ignored.
          if (orientation is ushort)
          {
            switch ((ushort)orientation)
            {
              case 6:
                {
                  // Wraps the decoded thumbnail without decoding again; the RotateTransform
                  // instances are static and shared by every ImageInfo.
                  var tb = new TransformedBitmap();
                  tb.BeginInit();
                  tb.Source = _bitmapImage;
                  tb.Transform = RotateTransform90;
                  tb.EndInit();
                  Source = tb;
                  break;
                }
              case 3:
                {
                  var tb = new TransformedBitmap();
                  tb.BeginInit();
                  tb.Source = _bitmapImage;
                  tb.Transform = RotateTransform180;
                  tb.EndInit();
                  Source = tb;
                  break;
                }
              case 8:
                {
                  var tb = new TransformedBitmap();
                  tb.BeginInit();
                  tb.Source = _bitmapImage;
                  tb.Transform = RotateTransform270;
                  tb.EndInit();
                  Source = tb;
                  break;
                }
            }
          }
        }
      }
    }

    /// <summary>
    /// Mirrors Win32 SYSTEMTIME: eight 16-bit fields in the same order, with 2-byte packing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct SystemTime
    {
      public ushort Year;
      public ushort Month;
      public ushort DayOfWeek;
      public ushort Day;
      public ushort Hour;
      public ushort Minute;
      public ushort Second;
      public ushort Milliseconds;

      /// <summary>
      /// Bounds of the Win32 range: the FILETIME epoch, and the largest time SYSTEMTIME can hold.
      /// </summary>
      public static readonly SystemTime MinValue = new SystemTime(1601, 1, 1);
      public static readonly SystemTime MaxValue = new SystemTime(30827, 12, 31, 23, 59, 59, 999);

      /// <summary>
      /// Converts to UTC first, so the fields hold UTC. DayOfWeek takes the enum value, with Sunday
      /// as 0.
      /// </summary>
      public SystemTime(DateTime dt)
      {
        dt = dt.ToUniversalTime();
        Year = Convert.ToUInt16(dt.Year);
        Month = Convert.ToUInt16(dt.Month);
        DayOfWeek = Convert.ToUInt16(dt.DayOfWeek);
        Day = Convert.ToUInt16(dt.Day);
        Hour = Convert.ToUInt16(dt.Hour);
        Minute = Convert.ToUInt16(dt.Minute);
        Second = Convert.ToUInt16(dt.Second);
        Milliseconds = Convert.ToUInt16(dt.Millisecond);
      }

      /// <summary>
      /// DayOfWeek is not computed and is set to 0. Equality ignores it.
      /// </summary>
      public SystemTime(ushort year, ushort month, ushort day,
        ushort hour = 0, ushort minute = 0, ushort second = 0, ushort millisecond = 0)
      {
        Year = year;
        Month = month;
        Day = day;
        Hour = hour;
        Minute = minute;
        Second = second;
        Milliseconds = millisecond;
        DayOfWeek = 0;
      }

      /// <summary>
      /// A zeroed struct (Year 0) or MinValue maps to DateTime.MinValue, and MaxValue maps to
      /// DateTime.MaxValue. Any other value is built from the fields as they stand and tagged
      /// Local.
      /// </summary>
      public static implicit operator DateTime(SystemTime st)
      {
        if (st.Year == 0 || st == MinValue) return DateTime.MinValue;
        if (st == MaxValue) return DateTime.MaxValue;
        return new DateTime(st.Year, st.Month, st.Day, st.Hour, st.Minute, st.Second, st.Milliseconds, DateTimeKind.Local);
      }

      /// <summary>
      /// Compares every field except DayOfWeek, so two values that differ only in DayOfWeek count
      /// as equal.
      /// </summary>
      public static bool operator ==(SystemTime s1, SystemTime s2)
      {
        return
             (s1.Year == s2.Year) &&
             (s1.Month == s2.Month) &&
             (s1.Day == s2.Day) &&
             (s1.Hour == s2.Hour) &&
             (s1.Minute == s2.Minute) &&
             (s1.Second == s2.Second) &&
             (s1.Milliseconds == s2.Milliseconds);
      }

      public static bool operator !=(SystemTime s1, SystemTime s2)
      {
        return !(s1 == s2);
      }

      public override bool Equals(object obj)
      {
        // Compares by value through the == operator when obj is a SystemTime.
        if (obj is SystemTime)
          return (SystemTime)obj == this;
        return base.Equals(obj);
      }

      public override int GetHashCode()
      {
        return base.GetHashCode();
      }
    }

    private static readonly RotateTransform RotateTransform90 = new RotateTransform(90);
    private static readonly RotateTransform RotateTransform180 = new RotateTransform(180);
    private static readonly RotateTransform RotateTransform270 = new RotateTransform(270);

    /// <summary>
    /// ToFileTimeUtc yields 100-nanosecond ticks since the FILETIME epoch in UTC. The value is
    /// split into two 32-bit words; for example, 0x100000005 gives a low word of 5 and a high word
    /// of 1. Times before the epoch make ToFileTimeUtc throw.
    /// </summary>
    public static FILETIME DateTimeToFiletime(DateTime time)
    {
      var fileTime = new FILETIME();
      var longFileTime = time.ToFileTimeUtc();
      fileTime.dwLowDateTime = (int)(longFileTime & 0xFFFFFFFFL);
      fileTime.dwHighDateTime = (int)(longFileTime >> 32);
      return fileTime;
    }

    public static DateTime FiletimeToDateTime(FILETIME fileTime)
    {
      // The low word is cast to uint before the OR so that a low word with its top bit set, such
      // as -1, adds 0xFFFFFFFF and is not sign-extended over the high word.
      var longFileTime = (long)fileTime.dwHighDateTime << 32 |
                         (uint)fileTime.dwLowDateTime;
      return DateTime.FromFileTimeUtc(longFileTime);
    }

    #region Save Members

    /// <summary>
    /// Writes DateTaken, with the offset applied, back into the file by writing a new copy beside
    /// it, deleting it and moving the copy into its place.
    /// </summary>
    public void Save()
    {
      // Decodes from disk again because the constructor keeps no decoder.
      var decoder = new JpegBitmapDecoder(
      new Uri(FileInfo.FullName),
      BitmapCreateOptions.PreservePixelFormat,
      BitmapCacheOption.OnLoad);

      BitmapFrame frame = decoder.Frames[0];
      if (frame != null && frame.Metadata != null)
      {
        // Metadata taken from a decoder frame is frozen, so the date is written to a writable
        // clone.
        var metadata = (BitmapMetadata)frame.Metadata.Clone();
        if (metadata != null)
        {
          try
          {
            // The DateTaken getter throws ArgumentOutOfRangeException when Offset pushes the date
            // outside DateTime's range, for example a negative Offset on a file with no date
            // (MinValue). The error is shown and the file is left unchanged.
            metadata.DateTaken = DateTaken
              .ToString("M/d/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
          }
          catch (ArgumentOutOfRangeException ex)
          {
            MessageBox.Show(FileInfo.FullName + "\n\n" + ex.Message,
              Properties.Resources.CaptionError, MessageBoxButton.OK, MessageBoxImage.Hand);
            return;
          }
          var encoder = new JpegBitmapEncoder();
          // Keeps the thumbnail and color contexts. The pixels are already in memory because of
          // OnLoad, so the source file is not held open and can be deleted.
          encoder.Frames.Add(BitmapFrame.Create(frame, frame.Thumbnail, metadata, frame.ColorContexts));
          // Writes the new copy before the original is deleted, so a failed write, for example on a
          // full disk, leaves the original in place.
          string tempPath = FileInfo.FullName + ".tmp";
          try
          {
            // FileMode.Create overwrites a leftover file at tempPath.
            using (Stream stream = File.Open(tempPath, FileMode.Create, FileAccess.ReadWrite))
              encoder.Save(stream);
          }
          catch
          {
            // Removes a partly written copy, then passes the error on with the original untouched.
            File.Delete(tempPath);
            throw;
          }
          bool retry;
          // Repeats the delete for as long as the user answers Yes. Answering No returns with the
          // original file still in place and the new copy removed.
          do
          {
            try
            {
              FileInfo.Delete();
              retry = false;
            }
            catch (IOException ex)
            {
              // IOException covers, for example, a file that another process still holds open.
              retry = MessageBox.Show(
                  ex.Message + "\n\n" + Properties.Resources.TryAgain,
                  Properties.Resources.CaptionQuestion, MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                  MessageBoxResult.Yes;
              if (!retry)
              {
                File.Delete(tempPath);
                return;
              }
            }
            catch (UnauthorizedAccessException ex)
            {
              // FileInfo.Delete throws UnauthorizedAccessException for a read-only file, for
              // example.
              retry = MessageBox.Show(
                  ex.Message + "\n\n" + Properties.Resources.TryAgain,
                  Properties.Resources.CaptionQuestion, MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                  MessageBoxResult.Yes;
              if (!retry)
              {
                File.Delete(tempPath);
                return;
              }
            }
          } while (retry);
          // Move throws if another file appeared at this path after the delete, and the new copy
          // then stays at tempPath.
          File.Move(tempPath, FileInfo.FullName);
        }
      }
    }

    #endregion

    /// <summary>
    /// Also raises DateTaken, because that value is derived from the offset.
    /// </summary>
    public TimeSpan Offset
    {
      get { return _offset; }
      set
      {
        _offset = value;
        OnPropertyChanged("Offset");
        OnPropertyChanged("DateTaken");
      }
    }

    public DateTime DateTaken
    {
      // For example, an Offset of two hours returns the file's date plus two hours. The sum throws
      // when it leaves DateTime's range.
      get { return _dateTaken + Offset; }
    }

    /// <summary>
    /// Holds the localized unknown-camera text when the metadata names no model.
    /// </summary>
    public string CameraModel { get; private set; }

    /// <summary>
    /// Null when the file has no comment.
    /// </summary>
    public string Comment { get; private set; }

    public double Width { get; private set; }

    public double Height { get; private set; }

    public override string ToString()
    {
      // Returns the file name without its directory.
      return FileInfo != null ? FileInfo.Name : string.Empty;
    }

    /// <summary>
    /// Either the plain thumbnail or a TransformedBitmap that rotates it.
    /// </summary>
    public ImageSource Source { get; private set; }

    public List<CameraInfo> CameraModels
    {
      get { return _cameraModels; }
      // Notifies only when the list is replaced, not when items are added to or removed from it.
      set
      {
        _cameraModels = value;
        OnPropertyChanged("CameraModels");
      }
    }
  }
}
