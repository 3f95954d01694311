using System.Windows.Controls;
using Tally.Core;

namespace Tally.Ui;

public abstract class PageBase : UserControl
{
    public abstract string Title { get; }
    public virtual bool Filtered => true;

    private int _reads;

    public virtual void Update(LiveData d)
    {
    }

    public virtual void Shown()
    {
    }

    public virtual void Refilter()
    {
    }

    /// <summary>Runs the page's query off the UI thread, and ignores an answer the
    /// window has since asked a different question.</summary>
    protected async void Read<T>(Func<T> read, Action<T> show)
    {
        // Each call takes a new ticket; only the latest request may show its result, so a slow
        // earlier query cannot overwrite a newer one.
        var mine = ++_reads;
        try
        {
            var result = await Task.Run(read);
            if (mine == _reads)
            {
                show(result);
            }
        }
        catch (Exception e)
        {
            // Errors are logged, not rethrown; async void would otherwise take the process down.
            Log.Write(Title + ": " + e.Message);
        }
    }
}
