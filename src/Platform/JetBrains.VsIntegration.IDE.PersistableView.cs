/*
 * Declares how the program's documents become IDE views: a manager subclass creates each view, and
 * a registered document pairs a document with the hierarchy item id that VsUIHierarchy gave it.
 * The registration lasts for the lifetime passed in; when that lifetime ends the hierarchy forgets
 * the id, while the object here still holds it.
 */
using JetBrains.Application.Icons;
using JetBrains.Application.Interop.NativeHook;
using JetBrains.Application.Shortcuts.ShortcutManager;
using JetBrains.Application.UI.PersistableDocument;
using JetBrains.Application.UI.UIAutomation;
using JetBrains.Lifetimes;
using JetBrains.VsIntegration.UI.WindowManagement;
using JetBrains.VsIntegration.Util;
using JetBrains.VsIntegration.Util.EditorFactory;

namespace JetBrains.VsIntegration.IDE.PersistableView
{
  /// <summary>Opens the program's documents as views in the IDE.</summary>
  public abstract class VsPersistableViewManager
  {
    protected VsPersistableViewManager(Lifetime lifetime, RawVsServiceProvider vsServiceProviderRaw, VsWindowFrameManager vsWindowFrameManager,
      IWindowsHookManager hookman, IThemedIconManager themedIconManager, VsPersistableViewEditorFactory vsPersistableViewEditorFactory, IWindowBranding windowBranding)
    {
    }

    public abstract IPersistableView CreatePersistableView(LifetimeDefinition lifetimeDefinition, PersistableDocument persistableDocument, IAutomation content, ShortcutScope shortcutScope = ShortcutScope.Application);

    /// <summary>A document registered as an item of the hierarchy for the lifetime given.</summary>
    public class PersistableDocumentRegisteredInVsHierarchy
    {
      public PersistableDocumentRegisteredInVsHierarchy(Lifetime lifetime, PersistableDocument persistableDocument, VsUIHierarchy hierarchy, IThemedIconManager themedIconManager)
      {
        PersistableDocument = persistableDocument;
        // Register hands out the next id, starting at 1; the hierarchy object and that id together
        // name the item to the IDE.
        VsHierarchyItem = new VsHierarchyItem(hierarchy, hierarchy.Register(lifetime, persistableDocument));
      }

      public PersistableDocument PersistableDocument { get; }

      public VsHierarchyItem VsHierarchyItem { get; }
    }

    public class VsHierarchyItem
    {
      public VsHierarchyItem(object hierarchyObject, uint itemId)
      {
        HierarchyObject = hierarchyObject;
        ItemId = itemId;
      }

      public object HierarchyObject { get; }

      /// <summary>
      /// An id is unique only within its own hierarchy, so it is kept together with the hierarchy
      /// object.
      /// </summary>
      public uint ItemId { get; }
    }
  }
}
