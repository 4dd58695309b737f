/// <summary>
/// One line of the shop cart. tabIndex and itemIndex point into the catalogue list the entry came
/// from, so the server can find the same entry when the order is sent.
/// </summary>
public class CartItem
{
    public int tabIndex;
    public int itemIndex;
    public int quantity;
    public ShopEntry entry;
}
