/*
 * Declares async handlers for showing and closing the NPS dialog.
 */
using DorraRio.Events;
using System.Threading.Tasks;

namespace DorraRio.Interface
{
    public interface INPSEvents
    {
        Task displayDialog(DisplayDialogEvent displayDialogEvent);

        Task closeDialog(CloseDialogEvent closeDialogEvent);
    }
}
