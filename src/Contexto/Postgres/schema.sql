-- Esquema PostgreSQL del módulo Contexto: conversaciones, turnos, mensajes, observaciones y la
-- ventana de contexto, con las funciones que llaman ConversacionesService y PgAlmacenContexto.

CREATE TABLE IF NOT EXISTS conversacion (
    id                 uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    id_entidad         integer NOT NULL,
    titulo             text,
    proposito          text,
    ventana_tokens_max integer NOT NULL DEFAULT 6000,
    turnos_max         integer NOT NULL DEFAULT 40,
    dias_retencion     integer NOT NULL DEFAULT 90,
    creado_en          timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS turno (
    id              uuid PRIMARY KEY,
    conversacion_id uuid NOT NULL REFERENCES conversacion (id) ON DELETE CASCADE,
    proveedor       text,
    modelo          text,
    estado          text NOT NULL DEFAULT 'ok',
    tokens_entrada  integer NOT NULL DEFAULT 0,
    tokens_salida   integer NOT NULL DEFAULT 0,
    coste_centimos  integer NOT NULL DEFAULT 0,
    latencia_ms     integer NOT NULL DEFAULT 0,
    iniciado_en     timestamptz NOT NULL DEFAULT now(),
    finalizado_en   timestamptz
);

-- Los mensajes de un turno comparten creado_en (now() de la transacción): "orden" da su secuencia.
CREATE TABLE IF NOT EXISTS mensaje (
    id               uuid PRIMARY KEY,
    conversacion_id  uuid NOT NULL REFERENCES conversacion (id) ON DELETE CASCADE,
    turno_id         uuid NOT NULL REFERENCES turno (id) ON DELETE CASCADE,
    rol              text NOT NULL,
    content_parts    jsonb NOT NULL,
    tokens_estimados integer NOT NULL DEFAULT 0,
    creado_en        timestamptz NOT NULL DEFAULT now(),
    orden            bigint GENERATED ALWAYS AS IDENTITY
);
CREATE INDEX IF NOT EXISTS mensaje_conversacion_orden_idx ON mensaje (conversacion_id, orden);

CREATE TABLE IF NOT EXISTS observacion (
    id              uuid PRIMARY KEY,
    conversacion_id uuid NOT NULL REFERENCES conversacion (id) ON DELETE CASCADE,
    turno_id        uuid REFERENCES turno (id) ON DELETE SET NULL,
    autor           text NOT NULL,
    tipo            text NOT NULL,
    visibilidad     text NOT NULL DEFAULT 'private',
    texto           text NOT NULL,
    etiquetas       text[] NOT NULL DEFAULT '{}',
    adjuntos_uri    text[] NOT NULL DEFAULT '{}',
    creado_en       timestamptz NOT NULL DEFAULT now()
);

-- Una fila por conversación: los mensajes que caben en la ventana, del más antiguo al más reciente.
CREATE TABLE IF NOT EXISTS ventana_contexto (
    id                   uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    conversacion_id      uuid NOT NULL UNIQUE REFERENCES conversacion (id) ON DELETE CASCADE,
    ultimo_turno_id      uuid NOT NULL,
    mensajes_ventana     jsonb NOT NULL DEFAULT '[]',
    tokens_entrada_total integer NOT NULL DEFAULT 0,
    resumen_pasado       text,
    creado_en            timestamptz NOT NULL DEFAULT now()
);

-- Reescribe la ventana de la conversación con los mensajes de sistema, siempre, y los más recientes
-- (de turnos correctos) cuya suma de tokens, con la de los de sistema, cabe en tokens_max, del más
-- antiguo al más reciente. Un resumen null conserva el resumen_pasado que hubiera.
CREATE OR REPLACE FUNCTION reconstruir_ventana_contexto(
    conversacion_id uuid,
    turno_id        uuid,
    tokens_max      integer,
    resumen         text)
RETURNS void
LANGUAGE sql AS $$
    WITH recientes AS (
        SELECT m.id, m.rol, m.content_parts, m.tokens_estimados, m.orden,
               sum(m.tokens_estimados) OVER (ORDER BY m.rol = 'system' DESC, m.orden DESC) AS acumulado
        FROM mensaje m
        JOIN turno t ON t.id = m.turno_id
        WHERE m.conversacion_id = reconstruir_ventana_contexto.conversacion_id
          AND t.estado = 'ok'
    )
    INSERT INTO ventana_contexto
        (conversacion_id, ultimo_turno_id, mensajes_ventana, tokens_entrada_total, resumen_pasado, creado_en)
    SELECT reconstruir_ventana_contexto.conversacion_id,
           reconstruir_ventana_contexto.turno_id,
           COALESCE(jsonb_agg(jsonb_build_object(
                        'id', r.id,
                        'rol', r.rol,
                        'content_parts', r.content_parts,
                        'tokens_estimados', r.tokens_estimados) ORDER BY r.orden), '[]'::jsonb),
           COALESCE(sum(r.tokens_estimados), 0)::integer,
           reconstruir_ventana_contexto.resumen,
           now()
    FROM recientes r
    WHERE r.rol = 'system' OR r.acumulado <= reconstruir_ventana_contexto.tokens_max
    ON CONFLICT (conversacion_id) DO UPDATE SET
        ultimo_turno_id      = EXCLUDED.ultimo_turno_id,
        mensajes_ventana     = EXCLUDED.mensajes_ventana,
        tokens_entrada_total = EXCLUDED.tokens_entrada_total,
        resumen_pasado       = COALESCE(EXCLUDED.resumen_pasado, ventana_contexto.resumen_pasado),
        creado_en            = EXCLUDED.creado_en;
$$;

-- Crea la conversación; con mensaje de sistema lo guarda como su primer turno y mensaje y crea su
-- ventana. Sin mensaje de sistema no hay turno inicial (id_turno_inicial null) y la ventana nace
-- con el primer turno guardado.
CREATE OR REPLACE FUNCTION crear_conversacion_desde_cero(
    p_id_entidad      integer,
    p_titulo          text,
    p_proposito       text,
    p_tokens_ventana  integer,
    p_turnos_max      integer,
    p_dias_retencion  integer,
    p_mensaje_sistema text)
RETURNS TABLE (id_conversacion uuid, id_turno_inicial uuid)
LANGUAGE plpgsql AS $$
BEGIN
    id_conversacion := gen_random_uuid();
    INSERT INTO conversacion (id, id_entidad, titulo, proposito, ventana_tokens_max, turnos_max, dias_retencion, creado_en)
    VALUES (id_conversacion, p_id_entidad, p_titulo, p_proposito, p_tokens_ventana, p_turnos_max, p_dias_retencion, now());

    IF p_mensaje_sistema IS NOT NULL AND btrim(p_mensaje_sistema) <> '' THEN
        id_turno_inicial := gen_random_uuid();
        INSERT INTO turno (id, conversacion_id, estado, iniciado_en, finalizado_en)
        VALUES (id_turno_inicial, id_conversacion, 'ok', now(), now());

        -- Mismo formato que PgAlmacenContexto.SerializarContentParts; tokens como su estimación
        -- genérica (~4 caracteres por token).
        INSERT INTO mensaje (id, conversacion_id, turno_id, rol, content_parts, tokens_estimados, creado_en)
        VALUES (gen_random_uuid(), id_conversacion, id_turno_inicial, 'system',
                jsonb_build_object('partes', jsonb_build_array(
                    jsonb_build_object('type', 'text', 'value', p_mensaje_sistema))),
                greatest(1, length(p_mensaje_sistema) / 4),
                now());

        PERFORM reconstruir_ventana_contexto(id_conversacion, id_turno_inicial, p_tokens_ventana, NULL);
    END IF;

    RETURN NEXT;
END
$$;
