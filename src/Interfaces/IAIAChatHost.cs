/*
 * Defines a chat host contract for loading one history round.
 */
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Interfaces
{
    public interface IAIAChatHost
    {
        void LoadHistory(AIAChatRoundItem item);
    }
}
