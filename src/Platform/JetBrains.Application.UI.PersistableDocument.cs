using JetBrains.Application.UI.WindowManagement;
using JetBrains.DataFlow;

namespace JetBrains.Application.UI.PersistableDocument
{
  /// <summary>A document of the program that the user saves, named by its moniker.</summary>
  public class PersistableDocument
  {
    public PersistableDocument(string moniker)
    {
      Moniker = moniker;
      IsDirty = new Property<bool>(moniker + ".IsDirty");
      SaveRequested = new SimpleSignal(moniker + ".SaveRequested");
    }

    public string Moniker { get; }

    public IProperty<bool> IsDirty { get; }

    /// <summary>Fires when the user asks to save the document.</summary>
    public SimpleSignal SaveRequested { get; }
  }

  /// <summary>A document's view, open in the IDE.</summary>
  public interface IPersistableView
  {
    void Open();

    void Close();

    WindowFrame WindowFrame { get; }

    PersistableDocument Document { get; }

    string ViewCaption { get; set; }
  }
}
