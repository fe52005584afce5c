// Stand-in for the game's scrap-selling desk (DepositItemsDesk): a plain component.
public class DepositItemsDesk : Unity.Netcode.NetworkBehaviour { }
