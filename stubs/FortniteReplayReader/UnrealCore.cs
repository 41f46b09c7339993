// Stand-in du paquet Unreal.Core (aucun registre ne le sert ici) : seuls les membres que
// Coffres.ReplayReader appelle, écrits d'après ces appels. Les bits se lisent du bit de
// poids faible au bit de poids fort de chaque octet ; un entier « packed » est une suite
// d'octets dont le bit 0 dit qu'un octet suit et les bits 1 à 7 portent 7 bits de la valeur.
namespace Unreal.Core;

/// <summary>Lecture bit à bit d'un bloc de propriétés.</summary>
public abstract class FBitArchive
{
    public abstract bool ReadBit();
    public abstract int GetBitsLeft();

    public virtual void SkipBits(int numBits)
    {
        for (var i = 0; i < numBits; i++) ReadBit();
    }

    public virtual byte[] ReadBits(int bitCount)
    {
        var result = new byte[(bitCount + 7) / 8];
        for (var i = 0; i < bitCount; i++)
            if (ReadBit()) result[i / 8] |= (byte)(1 << (i % 8));
        return result;
    }

    public virtual int ReadBitsToInt(int bitCount)
    {
        var value = 0;
        for (var i = 0; i < bitCount; i++)
            if (ReadBit()) value |= 1 << i;
        return value;
    }

    public virtual uint ReadIntPacked()
    {
        uint value = 0;
        for (var shift = 0; shift < 35; shift += 7)
        {
            var b = (uint)ReadBitsToInt(8);
            value |= (b >> 1) << shift;
            if ((b & 1) == 0) break;
        }
        return value;
    }
}

/// <summary>Archive sur un tableau d'octets limité à bitCount bits.</summary>
public class NetBitReader : FBitArchive
{
    private readonly byte[] _data;
    private readonly int _bitCount;
    private int _position;

    public NetBitReader(byte[] data, int bitCount)
    {
        _data = data;
        _bitCount = bitCount;
    }

    public override bool ReadBit()
    {
        if (_position >= _bitCount) throw new EndOfStreamException("Lecture au-delà de la fin du bloc de bits.");
        var bit = (_data[_position / 8] & (1 << (_position % 8))) != 0;
        _position++;
        return bit;
    }

    public override int GetBitsLeft() => _bitCount - _position;

    /// <summary>Une référence d'objet : le NetGUID, en entier packed.</summary>
    public uint SerializePropertyObject() => ReadIntPacked();
}
