-- Stand-in for the pgvector extension (not among Debian's packages here), in plain SQL: the
-- `vector` type read from '[a,b,...]' text and the `<=>` cosine distance operator. No dimension
-- modifier (write `vector`, not `vector(n)`) and no index access methods.
\echo Use "CREATE EXTENSION vector" to load this file. \quit

-- pgvector's text form kept as text; the check rejects anything that isn't a non-empty list of reals.
CREATE DOMAIN vector AS text
    CHECK (VALUE ~ '^\s*\[[^\[\]]*\]\s*$'
           AND cardinality(('{' || btrim(VALUE, ' []') || '}')::real[]) > 0);

-- Cosine distance as pgvector computes it: 1 - cosine similarity (clamped to [-1, 1]); NaN when a
-- vector is all zeros; an error when the dimensions differ.
CREATE FUNCTION cosine_distance(a vector, b vector) RETURNS double precision
LANGUAGE plpgsql IMMUTABLE STRICT PARALLEL SAFE AS $$
DECLARE
    x real[] := ('{' || btrim(a, ' []') || '}')::real[];
    y real[] := ('{' || btrim(b, ' []') || '}')::real[];
    dot double precision;
    nx double precision;
    ny double precision;
BEGIN
    IF cardinality(x) <> cardinality(y) THEN
        RAISE EXCEPTION 'different vector dimensions % and %', cardinality(x), cardinality(y);
    END IF;
    SELECT sum(p::float8 * q), sum(p::float8 * p), sum(q::float8 * q)
      INTO dot, nx, ny
      FROM unnest(x, y) AS t(p, q);
    IF nx = 0 OR ny = 0 THEN
        RETURN 'NaN'::float8;
    END IF;
    RETURN 1 - greatest(-1, least(1, dot / sqrt(nx * ny)));
END
$$;

CREATE OPERATOR <=> (
    LEFTARG = vector,
    RIGHTARG = vector,
    FUNCTION = cosine_distance,
    COMMUTATOR = '<=>'
);
