namespace MelreTra;

/// <summary>
/// Defines a 2D affine transform using a two-by-two linear matrix and translation.
/// </summary>
/// <remarks>
/// The final two components hold a translation that is kept separate from the
/// linear matrix that transforms vectors.
/// </remarks>
public readonly record struct AffineTransform2D(
    Fix64 M11,
    Fix64 M12,
    Fix64 M21,
    Fix64 M22,
    Fix64 Tx,
    Fix64 Ty)
{
    /// <summary>Gets the transform that leaves every point and vector unchanged.</summary>
    public static AffineTransform2D identity => new AffineTransform2D(1, 0, 0, 1, 0, 0);

    /// <summary>Gets the translation applied after the linear transform.</summary>
    public Vector2 translation => new Vector2(Tx, Ty);

    /// <summary>Transforms a local point into world space, including translation.</summary>
    public Vector2 TransformPoint(Vector2 point)
    {
        // The linear part is applied first, then the translation is added.
        return TransformVector(point) + translation;
    }

    /// <summary>Transforms a local direction while excluding translation.</summary>
    public Vector2 TransformVector(Vector2 vector)
    {
        return new Vector2(
            (M11 * vector.x) + (M12 * vector.y),
            (M21 * vector.x) + (M22 * vector.y));
    }

    /// <summary>Creates a local-to-world transform by scaling, rotating, then translating.</summary>
    public static AffineTransform2D TRS(Vector2 position, Fix64 rotation, Vector2 scale)
    {
        // The rotated unit x-axis gives cos and sin; the columns are that axis scaled by x and its
        // perpendicular scaled by y. At rotation 0 with scale (2, 3), M11 is 2, M22 is 3 and the
        // other linear terms are 0.
        Vector2 x = Vector2.Rotate(Vector2.right, rotation);
        return new AffineTransform2D(
            x.x * scale.x,
            -x.y * scale.y,
            x.y * scale.x,
            x.x * scale.y,
            position.x,
            position.y);
    }

    /// <summary>Composes two transforms, applying <paramref name="b"/> before <paramref name="a"/>.</summary>
    public static AffineTransform2D operator *(AffineTransform2D a, AffineTransform2D b)
    {
        // The linear part is a×b, and the translation is b's translation mapped by a's linear part
        // plus a's translation.
        return new AffineTransform2D(
            (a.M11 * b.M11) + (a.M12 * b.M21),
            (a.M11 * b.M12) + (a.M12 * b.M22),
            (a.M21 * b.M11) + (a.M22 * b.M21),
            (a.M21 * b.M12) + (a.M22 * b.M22),
            (a.M11 * b.Tx) + (a.M12 * b.Ty) + a.Tx,
            (a.M21 * b.Tx) + (a.M22 * b.Ty) + a.Ty);
    }

    /// <summary>Computes the inverse from the determinant of the normalized matrix.</summary>
    /// <remarks>
    /// Fixed-point matrices can contain quadratically large intermediate values even when the
    /// final transform is representable. The source matrix is normalized first, then Cramer's
    /// rule and translation inversion are applied to that matrix. When the determinant is not
    /// representable or the matrix is singular, <paramref name="inverse"/> is default and false
    /// is returned.
    /// </remarks>
    public bool TryInverse(out AffineTransform2D inverse)
    {
        try
        {
            // A positive scale preserves the inverse while ensuring determinant products
            // are no larger than the original matrix.
            Fix64 scale = Fix64.Max(
                Fix64.Max(Fix64.Abs(M11), Fix64.Abs(M12)),
                Fix64.Max(Fix64.Abs(M21), Fix64.Abs(M22)));
            // An all-zero linear part has no inverse, and dividing by it as a scale would fail.
            if (scale == Fix64.Zero)
            {
                inverse = default;
                return false;
            }

            // After this division every entry lies in [-1, 1], so each determinant product is at
            // most 1 in size.
            Fix64 m11 = M11 / scale;
            Fix64 m12 = M12 / scale;
            Fix64 m21 = M21 / scale;
            Fix64 m22 = M22 / scale;
            Fix64 determinant = (m11 * m22) - (m12 * m21);
            if (determinant == Fix64.Zero)
            {
                inverse = default;
                return false;
            }

            // The inverse of M is the inverse of the normalized matrix divided by scale again. For
            // M = diag(4, 2): scale is 4, normalized diag(1, 0.5), determinant 0.5, giving
            // diag(0.25, 0.5).
            inverse = WithInverseTranslation(
                m22 / determinant / scale,
                -m12 / determinant / scale,
                -m21 / determinant / scale,
                m11 / determinant / scale);
            return true;
        }
        catch (OverflowException)
        {
            inverse = default;
            return false;
        }
    }

    /// <summary>
    /// Returns <see cref="TryInverse"/> when available, otherwise the transpose divided by the
    /// squared Frobenius norm.
    /// </summary>
    /// <remarks>
    /// Singular matrices still yield a transform; for a rank-one matrix the result is its
    /// pseudo-inverse, and a zero matrix yields the default transform.
    /// </remarks>
    public AffineTransform2D InverseOrProjection()
    {
        if (TryInverse(out AffineTransform2D inverse)) return inverse;

        Fix64 scale = Fix64.Max(
            Fix64.Max(Fix64.Abs(M11), Fix64.Abs(M12)),
            Fix64.Max(Fix64.Abs(M21), Fix64.Abs(M22)));
        if (scale == Fix64.Zero) return default;

        Fix64 m11 = M11 / scale;
        Fix64 m12 = M12 / scale;
        Fix64 m21 = M21 / scale;
        Fix64 m22 = M22 / scale;
        // This is the squared norm of the normalized entries and not a determinant; it is at least
        // 1 because one entry has magnitude 1. Dividing by scale again yields transpose(M) / |M|².
        Fix64 determinant = (m11 * m11) + (m12 * m12) + (m21 * m21) + (m22 * m22);
        return WithInverseTranslation(
            m11 / determinant / scale,
            m21 / determinant / scale,
            m12 / determinant / scale,
            m22 / determinant / scale);
    }

    private AffineTransform2D WithInverseTranslation(Fix64 m11, Fix64 m12, Fix64 m21, Fix64 m22)
    {
        return new AffineTransform2D(
            m11,
            m12,
            m21,
            m22,
            -((m11 * Tx) + (m12 * Ty)),
            -((m21 * Tx) + (m22 * Ty)));
    }
}
