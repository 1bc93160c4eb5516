/*
 * Wraps a layout-building function as a prioritised async request. Execute runs the function on a
 * thread-pool task and stores the resulting gadget in a field. ResultOperation later passes that
 * stored gadget to the completion callback, so it should only be called after the task has
 * finished.
 */
using System;
using System.Threading.Tasks;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Inspector
{
  class InspectorLayoutAsyncRequest : IAsyncRequest
  {
    GUIBase m_generatedLayout;
    Func<GUIBase> Operation;
    InspectorLayoutComplete OnComplete;

    public InspectorLayoutAsyncRequest( Func<GUIBase> _operation, InspectorLayoutComplete _oncomplete )
    {
      Operation = _operation;
      OnComplete = _oncomplete;
    }

    public int CompareTo( IAsyncRequest other )
    {
      if( other is null )
      {
        return 0;
      }

      // Higher priority sorts first; equal priorities compare as equal.
      return other.Priority.CompareTo( Priority );
    }

    public void Dispose() { }

    public int Priority { get; set; }

    public Task Execute()
    {
      Task task = Task.Run( () => {
        try
        {
          m_generatedLayout = Operation();
        }
        catch ( Exception )
        {
          // Any exception from the operation is swallowed and replaced by an error panel, so the
          // callback still receives a gadget rather than null.
          m_generatedLayout = new ErrorInspectorPanel()
          {
            LocalisationCaption = "InspectorGadget_ExceptionLabel"
          };
        }
      } );

      task.ConfigureAwait(false);
      return task;
    }

    public void ResultOperation()
    {
      OnComplete(m_generatedLayout);
    }    
  }
}
