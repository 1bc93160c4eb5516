using System;

namespace Core.CoreOS.FileAPI;

public class InitialPathStorage
{
    private string m_initialDirectory;

    // setting this to empty string elects to use local storage
    public string InitialDirectory
    {
        // A set strategy wins over the stored path unless it returns null. Assigning a non-empty
        // path removes the strategy.
        get => FindInitialDirectoryStrategy?.Invoke() ?? m_initialDirectory;
        set 
        { 
            m_initialDirectory = value;
            if (!String.IsNullOrEmpty( value ) )
                FindInitialDirectoryStrategy = null;
        }
    }

    public Func<string> FindInitialDirectoryStrategy { get; set; }
}
