/*
 * Holds the application's settings and saves them as XML with XmlSerializer. Changes arrive
 * through property setters that call OnPropertyChanged, and through edits to the protected-folder
 * collection. Both set isModified, which lets Save skip writing when nothing changed. Load
 * deserializes a file, or returns null if it cannot, and then restores the target path. FillRules
 * builds the rule list from the ORuleMark.keys table only when none was loaded. OExtension and
 * ORuleMark are the bindable items inside the options: each raises its own change events, but
 * neither one marks the options as modified.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Runtime.CompilerServices;
using DuplicatePhotoRemover;

[Serializable()]

// **************************

public class Options : INotifyPropertyChanged
{
    // **************************

    public event PropertyChangedEventHandler PropertyChanged;

    // Create the OnPropertyChanged method to raise the event
    public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = "")
    {
        // The flag is set before the listener check, so every setter that calls this marks the
        // options dirty for Save even when nothing is bound.
        isModified = true;

        if (PropertyChanged != null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }

    // **************************

    private static String defaultFileName = "options.xml";

    // **************************

    public Options(String fname)
    {
        // The default scan list has four extensions, each enabled through the OExtension
        // constructor's isUsed default of true.
        _extensions = "jpg jpeg gif png".Split(' ').Select(ext => new OExtension(ext)).ToArray();

        // Adding folders to or removing them from the initial collection marks the options dirty
        // through the handler below.
        _protectedFolders.CollectionChanged += this.CollectionChanged;

        fileName = fname;
        // Cleared last so that setting up defaults does not count as a user change.
        isModified = false;
    }

    // **************************

    public bool isModified;

    /// <summary>
    /// This is the path Save writes to. Because the field is private, XmlSerializer does not store
    /// it, so Load sets it again after deserializing.
    /// </summary>
    private String fileName;

    // ******************

    private int _matchingLevel = 5;

    public int matchingLevel
    {
        get { return _matchingLevel; }
        set
        {
            _matchingLevel = value;
            OnPropertyChanged();
        }
    }

    // **************************

    private int _timeInterval;

    public int timeInterval
    {
        get { return _timeInterval; }
        set
        {
            _timeInterval = value;
            OnPropertyChanged();
        }
    }

    // **************************

    private int _GPSdistance;

    public int GPSdistance
    {
        get { return _GPSdistance; }
        set
        {
            _GPSdistance = value;
            OnPropertyChanged();
        }
    }

    // **************************

    private OExtension[] _extensions;

    /// <summary>
    /// This setter raises no notification and does not set isModified. Toggling an OExtension's
    /// isUsed does not mark the options dirty either.
    /// </summary>
    public OExtension[] extensions
    {
        get { return _extensions; }
        set { _extensions = value; }
    }

    // **************************

    private ObservableCollection<OFile> _protectedFolders = new ObservableCollection<OFile>();

    public ObservableCollection<OFile> protecteFolders
    {
        get { return _protectedFolders; }
        set { _protectedFolders = value; }
    }

    /// <summary>
    /// Fires for any add, remove, replace, move or reset on the collection wired in the
    /// constructor.
    /// </summary>
    private void CollectionChanged(Object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        isModified = true;
    }

    // **************************

    private ObservableCollection<ORuleMark> _ruleMarks; 

    public ObservableCollection<ORuleMark> ruleMarks
    {
        get { return _ruleMarks; }
        set { _ruleMarks = value; }
    }

    /// <summary>
    /// Runs only when no rules exist, so a rule list read by Load is kept. The keys table holds 10
    /// strings in pairs, so n = 5 and rules get ids 0 to 4, each enabled.
    /// </summary>
    public void FillRules()
    {
        if (_ruleMarks == null)
        {
            int n = ORuleMark.keys.Length / 2;

            _ruleMarks = new ObservableCollection<ORuleMark>();
            for (int i = 0; i < n; i++)
            {
                _ruleMarks.Add(new ORuleMark(i));
            }
        }
    }

    // **************************
    // minimal size of file that is going to be scanned

    private int _minFileSize = 50;

    public int minFileSize
    {
        get { return _minFileSize; }
        set
        {
            _minFileSize = value;
            OnPropertyChanged();
        }
    }

    // **************************

    [NonSerialized()]
    private bool _isRegistered;

    /// <summary>
    /// XmlIgnore keeps registration state out of the options file. The setter still marks the
    /// options modified.
    /// </summary>
    [XmlIgnore]
    public bool isRegistered
    {
        get { return _isRegistered; }
        set
        {
            _isRegistered = value;
            OnPropertyChanged();
        }
    }

    // **************************

    [NonSerialized()]
    private UInt32 _maxDel = 10;

    /// <summary>
    /// A get-only property, so XmlSerializer neither writes nor reads it. The same holds for buyUrl
    /// and helpUrl.
    /// </summary>
    public UInt32 maxDel { get { return _maxDel; } }

    // **************************

    [NonSerialized()]
    private string _buyUrl = "https://order.shareit.com/product?vendorid=VENDOR_ID&productid=PRODUCT_ID&languageid=1&nolselection=1&currency=all";

    public string buyUrl { get { return _buyUrl; } }

    // **************************

    [NonSerialized()]
    private string _helpUrl = "https://www.photo-tools.example/duplicate-photo-remover.html";

    public string helpUrl { get { return _helpUrl; } }

    // **************************

    public Options() : this(defaultFileName)
    {
    }

    // **************************

    public static Options Load(String fname = null)
    {
        // A null or empty name falls back to the default file, as the parameterless constructor
        // does.
        if (String.IsNullOrEmpty(fname))
        {
            fname = defaultFileName;
        }


        // Any failure here, such as a missing file, unreadable XML or a type mismatch, is caught
        // below, and the method returns null. Callers must handle that case.
        try
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Options));

            using (FileStream stream = new FileStream(fname, FileMode.Open, FileAccess.Read))
            {
                Options result = (Options)serializer.Deserialize(stream);

                result.fileName = fname;

                return result;
            }
        }
        catch
        {
            return null;
        }
    }

    // **************************

    public bool Save(bool force = false)
    {
        if (force || isModified)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Options));

                // FileMode.Create creates the file or truncates an existing one before writing.
                using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    serializer.Serialize(stream, this);
                }

                // The flag is cleared only after a successful write, so a failed save leaves the
                // options dirty.
                isModified = false;

                return true;
            }
            catch (Exception ex)
            {
                // The exception is passed to Globals.Report, isModified stays set, and the method
                // falls through to return false.
                Globals.Report(ex.ToString());
            }
        }

        return false;
    }

    // **************************
}

/// <summary>
/// Pairs an extension string with a flag that says whether it is used. Its change events stay
/// within this object.
/// </summary>
public class OExtension : INotifyPropertyChanged
{

    public event PropertyChangedEventHandler PropertyChanged;

    // Create the OnPropertyChanged method to raise the event
    public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = "")
    {
        if (PropertyChanged != null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }

    private string _extension;

    public string extension
    {
        get { return _extension; }
        set
        {
            _extension = value;
            OnPropertyChanged();
        }
    }


    private bool _isUsed;

    public bool isUsed
    {
        get { return _isUsed; }
        set
        {
            _isUsed = value;
            OnPropertyChanged();
        }
    }

    public OExtension()
    {
    }

    /// <summary>
    /// The fields are assigned directly, so building an item raises no PropertyChanged.
    /// </summary>
    public OExtension(string extension, bool isUsed = true)
    {
        _extension = extension;
        _isUsed = isUsed;
    }
}

// **************************

public class ORuleMark : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    // Create the OnPropertyChanged method to raise the event
    public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = "")
    {
        if (PropertyChanged != null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }

    public static Dictionary<String, String> dic = new Dictionary<String, String>();

    /// <summary>
    /// Flat table of pairs: each even entry names a criterion, and the odd entry after it describes
    /// how that criterion marks a file. FillRules uses half the length as the rule count.
    /// </summary>
    public static string[] keys = new string[] {
        "Image resolution",                 "Mark with smaller resolution",
        "Image Size",                       "Mark with smaller file size",
        "Capture Date",                     "Mark with earlier date",
        "Image Metadata",                   "Mark without metadata",
        "Image Dimension",                  "Mark with smaller dimension"};

    private int _id;

    /// <summary>
    /// FillRules numbers these ids from 0, one per pair in keys.
    /// </summary>
    public int id
    {
        get { return _id; }
        set
        {
            _id = value;
            OnPropertyChanged();
        }
    }

    private bool _isUsed;

    public bool isUsed
    {
        get { return _isUsed; }
        set
        {
            _isUsed = value;

            OnPropertyChanged();
        }
    }

    [NonSerialized()]
    private string _name;

    /// <summary>
    /// This setter assigns only when the value differs and raises no notification. The rule setter
    /// below behaves the same way.
    /// </summary>
    public string name
    {
        get { return _name; }
        set
        {
            if (value != _name)
            {
                _name = value;
            }
        }
    }

    [NonSerialized()]
    private string _rule;

    public string rule
    {
        get { return _rule; }
        set
        {
            if (value != _rule)
            {
                _rule = value;
            }
        }
    }

    // **************

    public ORuleMark()
    {
    }

    /// <summary>
    /// Sets fields directly without raising events. The name and rule values stay null until
    /// something assigns them.
    /// </summary>
    public ORuleMark(int id, bool isUsed = true)
    {
        _id = id;
        _isUsed = isUsed;
    }
}

// **************************
