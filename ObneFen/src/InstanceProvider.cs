using Provider = LicenseManager;

/// <summary>
/// Zusatzfunktion: Lizensierungssystem -> Zu nutzende Klasse: Provider
/// </summary>
public sealed class InstanceProvider
{
    private static Provider _Instance;

    static InstanceProvider()
    {
    }

    /// <summary>
    /// Erstellt die Instanz der Klasse und gibt sie dem Aufrufer zurück.
    /// </summary>
    public static Provider Instance()
    {
        // The Provider is created on the first call, and every later call returns that same
        // object.
        if (_Instance == null)
        {
            _Instance = new Provider();
        }
        return _Instance;
    }
}
