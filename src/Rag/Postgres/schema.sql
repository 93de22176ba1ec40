-- Esquema RAG de PostgresRagStore: colecciones, chunks con embedding (pgvector, distancia coseno <=>),
-- búsqueda de texto completo en español y el grafo de conocimiento. Se puede aplicar varias veces.
CREATE EXTENSION IF NOT EXISTS vector;

CREATE TABLE IF NOT EXISTS rag_coleccion (
    id               uuid PRIMARY KEY,
    nombre           text NOT NULL UNIQUE,
    descripcion      text,
    dimensiones      integer NOT NULL,
    modelo_embedding text,
    creado_en        timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS rag_chunk (
    id           uuid PRIMARY KEY,
    coleccion_id uuid NOT NULL REFERENCES rag_coleccion (id) ON DELETE CASCADE,
    client_id    integer NOT NULL,
    id_entidad   integer NOT NULL,
    document_id  text NOT NULL,
    chunk_index  integer NOT NULL,
    content      text NOT NULL,
    local_title  text,
    summary      text,
    metadata     jsonb NOT NULL DEFAULT '{}',
    embedding    vector NOT NULL,
    creado_en    timestamptz NOT NULL DEFAULT now()
);

CREATE INDEX IF NOT EXISTS ix_rag_chunk_documento
    ON rag_chunk (coleccion_id, client_id, id_entidad, document_id, chunk_index);

CREATE INDEX IF NOT EXISTS ix_rag_chunk_texto
    ON rag_chunk USING gin (to_tsvector('spanish', COALESCE(local_title, '') || ' ' || content));

CREATE TABLE IF NOT EXISTS rag_graph_node (
    id           text PRIMARY KEY,
    label        text NOT NULL,
    type         text NOT NULL,
    description  text,
    properties   jsonb NOT NULL DEFAULT '{}',
    coleccion_id uuid NOT NULL REFERENCES rag_coleccion (id) ON DELETE CASCADE,
    client_id    integer NOT NULL,
    id_entidad   integer NOT NULL
);

CREATE TABLE IF NOT EXISTS rag_graph_edge (
    id             bigserial PRIMARY KEY,
    source_node_id text NOT NULL,
    target_node_id text NOT NULL,
    type           text NOT NULL,
    description    text,
    properties     jsonb NOT NULL DEFAULT '{}',
    coleccion_id   uuid NOT NULL REFERENCES rag_coleccion (id) ON DELETE CASCADE,
    client_id      integer NOT NULL,
    id_entidad     integer NOT NULL
);
