/*
 * Separates channel rooms from direct-message rooms, with values fixed at 0 and 1.
 */
namespace VelteLin.Core.Services;

public enum ChatRoomKind
{
    Channel = 0,
    DirectMessage = 1,
}
