/*
 * Verifies Ed25519 signatures using BigInteger arithmetic modulo 2^255−19, with points held in
 * extended coordinates (X, Y, Z, T). Points are decoded from 32-byte little-endian encodings whose
 * top bit carries the parity of x. Verify decodes the key and R, rejects s ≥ L, hashes R, key and
 * message with SHA-512 reduced mod L, and checks that s·B equals R + h·A. The internal helpers
 * expose key derivation, scalar encoding and hash-to-scalar through the same curve code.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace ScreenRecorder;

internal static class Ed25519Curve {
    private static readonly BigInteger Q = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    private static readonly BigInteger D = Mod((BigInteger)(-121665) * Inverse(121666));
    private static readonly BigInteger I = BigInteger.ModPow(2, (Q - 1) / 4, Q);
    /// <summary>
    /// B must stay below D and I, because static initializers run in textual order and Recover
    /// reads both.
    /// </summary>
    private static readonly ExtendedPoint B = Base();

    private readonly record struct ExtendedPoint(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);

    private static BigInteger Mod(BigInteger a) => ((a % Q) + Q) % Q;

    private static BigInteger Inverse(BigInteger a) => BigInteger.ModPow(Mod(a), Q - 2, Q);

    private static ExtendedPoint Base() {
        var y = Mod(4 * Inverse(5));
        var x = Recover(y, 0)!.Value;
        return new ExtendedPoint(x, y, 1, Mod(x * y));
    }

    private static ExtendedPoint Add(ExtendedPoint a, ExtendedPoint b) {
        var A = Mod((a.Y - a.X) * (b.Y - b.X));
        var B = Mod((a.Y + a.X) * (b.Y + b.X));
        var C = Mod(2 * a.T * b.T * D);
        var E = Mod(2 * a.Z * b.Z);
        var F = B - A;
        var G = E - C;
        var H = E + C;
        var I = B + A;
        return new ExtendedPoint(Mod(F * G), Mod(H * I), Mod(G * H), Mod(F * I));
    }

    /// <summary>
    /// Double-and-add from the lowest bit, starting at the identity (0,1,1,0): for scalar 5 (binary
    /// 101) it adds P, doubles twice, then adds 4P, giving 5P.
    /// </summary>
    private static ExtendedPoint Multiply(BigInteger scalar, ExtendedPoint point) {
        var result = new ExtendedPoint(0, 1, 1, 0);
        while (scalar > 0) {
            if (!scalar.IsEven) result = Add(result, point);
            point = Add(point, point);
            scalar >>= 1;
        }
        return result;
    }

    /// <summary>
    /// Cross-multiplying by the other Z compares affine coordinates without inverting, so equal
    /// points with different Z values match.
    /// </summary>
    private static bool Equal(ExtendedPoint a, ExtendedPoint b) =>
        Mod(a.X * b.Z - b.X * a.Z).IsZero && Mod(a.Y * b.Z - b.Y * a.Z).IsZero;

    /// <summary>
    /// Solves x² = (y²−1)/(d·y²+1); sign selects the parity of x, and a sign of 1 with x = 0 has no
    /// encoding, so it returns null.
    /// </summary>
    private static BigInteger? Recover(BigInteger y, int sign) {
        if (y >= Q) return null;
        var xSquared = Mod((y * y - 1) * Inverse(D * y * y + 1));
        if (xSquared.IsZero) {
            return sign == 0 ? BigInteger.Zero : null;
        }

        var x = BigInteger.ModPow(xSquared, (Q + 3) / 8, Q);
        if (!Mod(x * x - xSquared).IsZero) x = Mod(x * I);
        if (!Mod(x * x - xSquared).IsZero) return null;
        if ((int)(x & 1) != sign) x = Q - x;
        return x;
    }

    private static byte[] Encode(ExtendedPoint point) {
        var zInv = Inverse(point.Z);
        var x = Mod(point.X * zInv);
        var y = Mod(point.Y * zInv);
        return Put((y & ((BigInteger.One << 255) - 1)) | ((x & 1) << 255));
    }

    private static ExtendedPoint? Decode(ReadOnlySpan<byte> bytes) {
        if (bytes.Length != 32) return null;
        var y = Read(bytes);
        var sign = (int)(y >> 255);
        y &= (BigInteger.One << 255) - 1;
        if (Recover(y, sign) is not { } x) return null;
        return new ExtendedPoint(x, y, 1, Mod(x * y));
    }

    /// <summary>
    /// The appended zero byte keeps the BigInteger constructor from treating a set top bit as
    /// negative.
    /// </summary>
    private static BigInteger Read(ReadOnlySpan<byte> bytes) => new([.. bytes, 0]);

    private static byte[] Put(BigInteger value) {
        var bytes = new byte[32];
        value.TryWriteBytes(bytes, out _, isUnsigned: true, isBigEndian: false);
        return bytes;
    }

    private static BigInteger Challenge(params byte[][] parts) {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        foreach (var part in parts) hash.AppendData(part);
        return Read(hash.GetHashAndReset()) % L;
    }

    internal static BigInteger GetGroupOrder() => L;

    internal static byte[] ComputePublicKey(BigInteger secret) => Encode(Multiply(secret, B));

    internal static BigInteger HashToScalar(params byte[][] parts) => Challenge(parts);

    internal static BigInteger DecodeScalar(ReadOnlySpan<byte> bytes) => Read(bytes);

    internal static byte[] EncodeScalar(BigInteger value) => Put(value);

    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature) {
        if (publicKey.Length != 32 || signature.Length != 64) return false;
        if (Decode(publicKey) is not { } a) return false;
        var R = signature[..32].ToArray();
        if (Decode(R) is not { } r) return false;
        var s = Read(signature[32..]);
        if (s >= L) return false;
        var h = Challenge(R, publicKey.ToArray(), message.ToArray());
        return Equal(Multiply(s, B), Add(r, Multiply(h, a)));
    }
}
