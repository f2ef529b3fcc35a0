/*
 * Defines the records exchanged between client and server: a login request and its reply, a
 * hit-point change, a player's description and one position entry. The wire carries values only,
 * not names, so both ends must read each record into this same class.
 */
namespace Library
{
    // Packs travel whole through WriteAllProperties and ReadAllProperties, so each keeps public
    // properties with setters and a parameterless constructor.

    public class LoginPack
    {
        public string name { get; set; }
        public byte colR { get; set; }
        public byte colG { get; set; }
        public byte colB { get; set; }
        /// <summary>
        /// Sent as an int cast from PlayerClass; the receiver casts it back, so 0 means GUNNER.
        /// </summary>
        public int playerClass { get; set; }

        public LoginPack() { }

        public LoginPack(string name, byte colR, byte colG, byte colB, PlayerClass playerClass)
        {
            this.name = name;
            this.colR = colR;
            this.colG = colG;
            this.colB = colB;
            this.playerClass = (int)playerClass;
        }
    }

    public class LoginPackResponse
    {
        public long id { get; set; }
        public bool approved { get; set; }
        /// <summary>
        /// Where WriteAllProperties orders by ordinal name, X and Y travel before approved and id,
        /// since uppercase letters sort first.
        /// </summary>
        public float X { get; set; }
        public float Y { get; set; }

        public LoginPackResponse() { }

        public LoginPackResponse(long id, bool approved, float X, float Y)
        {
            this.id = id;
            this.approved = approved;
            this.X = X;
            this.Y = Y;
        }
    }

    public class HpChange
    {
        public long id { get; set; }
        public int hp { get; set; }

        public HpChange() { }

        public HpChange(long id, int hp)
        {
            this.id = id;
            this.hp = hp;
        }
    }

    public class PlayerData
    {
        public long id { get; set; }
        public int type { get; set; }
        public string name { get; set; }
        public byte colR { get; set; }
        public byte colG { get; set; }
        public byte colB { get; set; }
        public int hp { get; set; }
        public int hpMax { get; set; }

        public PlayerData() { }

        public PlayerData(long id, int type, string name, byte colR, byte colG, byte colB, int hp, int hpMax)
        {
            this.id = id;
            this.type = type;
            this.name = name;
            this.colR = colR;
            this.colG = colG;
            this.colB = colB;
            this.hp = hp;
            this.hpMax = hpMax;
        }
    }

    /// <summary>
    /// One entry of a position update; the client fills it field by field.
    /// </summary>
    public class PosChPackResponse
    {
        /// <summary>
        /// These are public fields, not properties, so WriteAllProperties and ReadAllProperties
        /// carry none of them; this class has to be written and read member by member.
        /// </summary>
        public long id;
        public float rotation, x, y;
    }
}
