/// <summary>
/// Pairs a name field with an ItemKind; the item registry keys items by that name.
/// </summary>
public class Item : UnityEngine.MonoBehaviour
{
    public string name;
    public ItemKind Kind;

    public enum ItemKind
    {
        Weapon = 0,
        Cloth = 1,
        Skill = 2,
        Unit = 3,
        Projectile = 4,
        Other = 5,
    }
}
