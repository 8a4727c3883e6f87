using System.ComponentModel;

namespace WellaRel.SyncPics
{
  /// <summary>
  /// Base class of the models: tells bindings that a property changed.
  /// </summary>
  public class ObservableModel : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged with this object as sender and the given property name.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
