/*
 * Holds the state of arena objects. GameObject carries an id, a type number, position, rotation,
 * size, colour and hit points. Player and Boss fix the type, size and hit points through the base
 * constructor. Bullet is not a GameObject and keeps only a position, a heading and its flags.
 */
using System;
using System.Numerics;

namespace Library
{
    /// <summary>
    /// Anything in the arena. Types: 1 turret, 2 player, 3 boss.
    /// </summary>
    public class GameObject
    {
        public long id;
        public int type;
        public string name;
        public float x, y, rotation;
        public int width, height;
        public byte colR, colG, colB;
        public int hitPoints, maxHitPoints;
        public bool isAlive = true;
        /// <summary>
        /// Field initializers run before the constructor, so every object is alive and stamped with
        /// local clock time when it is created.
        /// </summary>
        public DateTime spawnTime = DateTime.Now;

        public GameObject(long id, int type, string name, float x, float y, float rotation, int width, int height,
            byte colR, byte colG, byte colB, int hp, int hpMax)
        {
            this.id = id;
            this.type = type;
            this.name = name;
            this.x = x;
            this.y = y;
            this.rotation = rotation;
            this.width = width;
            this.height = height;
            this.colR = colR;
            this.colG = colG;
            this.colB = colB;
            hitPoints = hp;
            maxHitPoints = hpMax;
        }
    }

    public class Player : GameObject
    {
        public PlayerClass playerClass;
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real time, until assigned.
        /// </summary>
        public DateTime invulnerability;

        /// <summary>
        /// Every player is type 2, 64 by 64, with 100 of 100 hit points.
        /// </summary>
        public Player(long id, string name, float x, float y, float rotation, byte colR, byte colG, byte colB,
            PlayerClass playerClass) : base(id, 2, name, x, y, rotation, 64, 64, colR, colG, colB, 100, 100)
        {
            this.playerClass = playerClass;
        }
    }

    /// <summary>
    /// Always id -1. It is 300 px across, which the server's hit distances (130 for bullets, 152
    /// for touch) fit.
    /// </summary>
    public class Boss : GameObject
    {
        public Direction direction;

        public Boss(float x, float y, Direction direction) :
            base(-1, 3, "Boss", x, y, 0, 300, 300, 255, 255, 255, 1000, 1000)
        {
            this.direction = direction;
        }
    }

    /// <summary>
    /// Rotation 0 points up; speed is in px per ms.
    /// </summary>
    public class Bullet
    {
        public Vector2 pos;
        public float rotation;
        public bool live;
        public bool bossOwner;
        public float speed;

        /// <summary>
        /// speed and bossOwner are left at 0 and false, so a bullet does not move until its speed
        /// is set after construction.
        /// </summary>
        public Bullet(float x, float y, float rotation, bool live)
        {
            pos = new Vector2(x, y);
            this.rotation = rotation;
            this.live = live;
        }
    }
}
