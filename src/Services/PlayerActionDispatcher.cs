/*
 * Routes a PlayerAction to callbacks supplied at construction. cartId is used only by cart trigger
 * and cart stop. Next and previous bank pass +1 and -1 to the bank callback. Values not handled by
 * the switch do nothing.
 */
using Zallalia.JinglePlayer.Models;
namespace Zallalia.JinglePlayer.Services;
public sealed class PlayerActionDispatcher
{
    private Action<Guid> trigger,stopCart;private Action stopAll;private Action<int> bank;private Action next,play,stop;
    public PlayerActionDispatcher(Action<Guid> trigger,Action<Guid> stopCart,Action stopAll,Action<int> bank,Action next,Action play,Action stop){this.trigger=trigger;this.stopCart=stopCart;this.stopAll=stopAll;this.bank=bank;this.next=next;this.play=play;this.stop=stop;}
    public void Execute(PlayerAction action,Guid cartId=default)
    {switch(action){case PlayerAction.CartTrigger:trigger(cartId);break;case PlayerAction.CartStop:stopCart(cartId);break;case PlayerAction.StopAll:stopAll();break;case PlayerAction.NextBank:bank(1);break;case PlayerAction.PreviousBank:bank(-1);break;case PlayerAction.PlaylistNext:next();break;case PlayerAction.PlaylistPlay:play();break;case PlayerAction.PlaylistStop:stop();break;}}
}
