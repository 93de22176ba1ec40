/*
 * Stores and queries chunks, collections and graph rows in PostgreSQL with pgvector, scoping chunk
 * and graph rows by collection, client id and numeric identity. The constructor picks the mode: a
 * shared IDbSession whose connection is taken in turn behind a one-slot semaphore, or an
 * NpgsqlDataSource that opens and disposes a connection per call. Reads pair GetConnectionAsync
 * with ReleaseConnectionAsync, while writes branch on the mode and manage any transaction
 * themselves. Chunk writes validate embeddings, render them as pgvector text, and insert row by
 * row below ten chunks or in one unnest statement from ten up. SearchAsync runs either a cosine
 * query or a rank-fusion query that mixes vector and Spanish full-text rankings.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using MicroOrmGesg.Interfaces;
using Npgsql;
using ValdeMex.Guards;
using ValdeMex.Rag.Interfaces;
using ValdeMex.Rag.Models;
using ValdeMex.Rag.Models.Graph;

namespace ValdeMex.Rag.Postgres
{
    /// <summary>
    /// Implementación PostgreSQL del almacenamiento RAG aislado por cliente e identidad.
    /// Esta implementación usa pgvector y las tablas:
    /// - rag_coleccion
    /// - rag_chunk
    /// </summary>
    public sealed class PostgresRagStore : IRagStore
    {
        /// <summary>
        /// Non-null only when built from a session. The data-source constructor stores null here,
        /// so every `_db != null` test in the write methods is how the session mode is detected.
        /// </summary>
        private readonly IDbSession _db;
        /// <summary>
        /// Non-null only in data-source mode. GetConnectionAsync and ReleaseConnectionAsync test
        /// this field, not _db, to decide whether to open or dispose a connection or to use the
        /// semaphore.
        /// </summary>
        private readonly NpgsqlDataSource? _dataSource;

        /// <summary>
        /// Constructor para studios web con IDbSession.
        /// Permite participar en transacciones y unidad de trabajo.
        /// </summary>
        public PostgresRagStore(IDbSession db)
        {
            // A null session is rejected here, so in this mode _db is always usable and
            // _dataSource stays null.
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _dataSource = null;
        }

        /// <summary>
        /// Constructor para Desktop/UI con NpgsqlDataSource registrado en DI.
        /// Abre una conexión independiente sin interferir con IDbSession.
        /// </summary>
        public PostgresRagStore(NpgsqlDataSource dataSource)
        {
            // In this mode each operation opens its own pooled connection from the data source and
            // disposes it before returning.
            _dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
            _db = null!; // No se usa en este constructor
        }

        // Con IDbSession todas las consultas usan su única conexión, y el retriever lanza varias
        // búsquedas a la vez (query expansion): se turnan hasta ReleaseConnectionAsync.
        private readonly SemaphoreSlim _sesionEnUso = new(1, 1);

        /// <summary>
        /// Returns a connection that the caller must hand back through ReleaseConnectionAsync in a
        /// finally block. In data-source mode it is a fresh connection; in session mode it is the
        /// session's one connection, held exclusively until released.
        /// </summary>
        private async Task<NpgsqlConnection> GetConnectionAsync(CancellationToken ct)
        {
            if (_dataSource != null)
            {
                return await _dataSource.OpenConnectionAsync(ct);
            }
            // The semaphore has a single slot, so a second GetConnectionAsync on the same store
            // before the first is released waits until that release. A nested call from code that
            // already holds it would wait on itself.
            await _sesionEnUso.WaitAsync(ct);
            // If opening the session fails, the slot is returned before rethrowing, because the
            // caller never receives a connection and so never reaches its own release.
            try { return await _db.OpenAsync(ct); }
            catch { _sesionEnUso.Release(); throw; }
        }

        /// <summary>
        /// Undoes exactly what GetConnectionAsync did for the current mode: it disposes a
        /// data-source connection, or frees the semaphore slot and leaves the session's connection
        /// open.
        /// </summary>
        private async ValueTask ReleaseConnectionAsync(NpgsqlConnection conn)
        {
            // Si fue abierta manualmente desde el DataSource, hay que liberarla.
            // Si vino de IDbSession, la gestiona la sesión.
            if (_dataSource != null)
            {
                await conn.DisposeAsync();
            }
            else
            {
                _sesionEnUso.Release();
            }
        }

        /// <summary>
        /// Looks the collection up by name and returns the existing id if one is found.
        /// Description, Dimensions and EmbeddingModel from the definition are then ignored, so a
        /// second call with the same name but different dimensions returns the first collection
        /// unchanged.
        /// </summary>
        public async Task<Guid> CreateCollectionAsync(RagCollectionDefinition definition, CancellationToken ct = default)
        {
            // The name is read before any connection is taken, so a blank name, or a null
            // definition, fails without touching the database.
            if (string.IsNullOrWhiteSpace(definition.Name)) throw new ArgumentException("Collection name cannot be empty.", nameof(definition));

            var conn = await GetConnectionAsync(ct);
            try
            {
                // LIMIT 1 makes the lookup return a single id even if several rows share the name,
                // so QuerySingleOrDefault does not throw on duplicates.
                var existingId = await conn.QuerySingleOrDefaultAsync<Guid?>(@"
                    SELECT id FROM rag_coleccion WHERE nombre = @nombre LIMIT 1;",
                    new { nombre = definition.Name });

                if (existingId.HasValue) return existingId.Value;

                // The id is generated here and returned directly. ExecuteAsync discards the row
                // produced by RETURNING, so the method's result is this local Guid.
                var newId = Guid.NewGuid();
                await conn.ExecuteAsync(@"
                    INSERT INTO rag_coleccion (id, nombre, descripcion, dimensiones, modelo_embedding, creado_en)
                    VALUES (@id, @nombre, @descripcion, @dimensiones, @modelo_embedding, now())
                    RETURNING id;",
                    new
                    {
                        id = newId,
                        nombre = definition.Name,
                        descripcion = definition.Description,
                        dimensiones = definition.Dimensions,
                        modelo_embedding = definition.EmbeddingModel
                    });

                return newId;
            }
            finally
            {
                await ReleaseConnectionAsync(conn);
            }
        }

        public async Task<RagCollectionInfo?> GetCollectionAsync(string name, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Collection name cannot be empty.", nameof(name));

            var conn = await GetConnectionAsync(ct);
            try
            {
                // Matches the name exactly and without LIMIT, so QuerySingleOrDefault throws if
                // more than one row has this name.
                var row = await conn.QuerySingleOrDefaultAsync(@"
                    SELECT id, nombre, descripcion, dimensiones, modelo_embedding, creado_en
                    FROM rag_coleccion
                    WHERE nombre = @nombre;",
                    new { nombre = name });

                if (row is null) return null;

                // creado_en is labeled with a zero offset, so the stored timestamp is read as UTC.
                // A null description becomes null through `as string`.
                return new RagCollectionInfo
                {
                    Id = (Guid)row.id,
                    Name = (string)row.nombre,
                    Description = row.descripcion as string,
                    Dimensions = (int)row.dimensiones,
                    EmbeddingModel = (string?)row.modelo_embedding,
                    CreatedAt = new DateTimeOffset((DateTime)row.creado_en, TimeSpan.Zero)
                };
            }
            finally
            {
                await ReleaseConnectionAsync(conn);
            }
        }

        /// <summary>
        /// Validates the arguments and all embeddings, then writes the chunks in the current mode.
        /// In session mode everything runs in one ReadCommitted transaction that is rolled back on
        /// any failure. In data-source mode there is no transaction.
        /// </summary>
        public async Task IndexChunksAsync(
            int clientId,
            string identidad,
            Guid collectionId,
            IEnumerable<RagChunk> chunks,
            CancellationToken ct = default)
        {
            if (clientId <= 0) throw new ArgumentException("ClientId must be greater than zero.", nameof(clientId));
            if (string.IsNullOrWhiteSpace(identidad)) throw new ArgumentException("Identidad cannot be empty.", nameof(identidad));

            // The sequence is materialized once, so a lazy enumerable is enumerated a single time
            // for counting, validating and inserting.
            var chunkList = chunks.ToList();
            // An empty chunk list returns before identidad is parsed, so an identidad like "abc"
            // with no chunks returns without error.
            if (chunkList.Count == 0) return;

            // Convertir identidad string a int (ajustar según tipo de BD)
            if (!int.TryParse(identidad, out int identidadId))
                throw new ArgumentException($"Identidad '{identidad}' cannot be converted to integer. Adapt PostgresRagStore.IndexChunksAsync if your schema uses a different type.", nameof(identidad));

            // Validar embeddings antes de iniciar transacción
            ValidateChunks(chunkList);

            // Modo web: usa IDbSession con transacción
            if (_db != null)
            {
                // The helpers called below pass _db.Transaction to every statement, so
                // BeginTransactionAsync must run before either of them.
                var conn = await _db.OpenAsync(ct);
                await _db.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);

                try
                {
                    // Fewer than BatchInsertThreshold (10) chunks are inserted one statement at a
                    // time. From 10 up, a single unnest statement is used. The data-source branch
                    // uses the same limit.
                    if (chunkList.Count < BatchInsertThreshold)
                    {
                        await IndexChunksIndividualAsync(conn, clientId, identidadId, collectionId, chunkList);
                    }
                    else
                    {
                        await IndexChunksBatchAsync(conn, clientId, identidadId, collectionId, chunkList);
                    }
                    await _db.CommitAsync(ct);
                }
                catch
                {
                    // After a rollback the session is reset so it can be reused for a retry, and
                    // the original exception is rethrown unchanged.
                    await _db.RollbackAsync(ct);
                    await _db.ResetParaReintentoAsync();
                    throw;
                }
            }
            // Modo Desktop/UI: usa NpgsqlDataSource sin transacción
            else
            {
                // Without a transaction, each statement commits on its own. If the row-by-row path
                // fails at the fifth chunk, the first four stay written; the unnest path is a
                // single statement and either writes all rows or none.
                var conn = await _dataSource!.OpenConnectionAsync(ct);
                try
                {
                    if (chunkList.Count < BatchInsertThreshold)
                    {
                        await IndexChunksIndividualNoTxAsync(conn, clientId, identidadId, collectionId, chunkList);
                    }
                    else
                    {
                        await IndexChunksBatchNoTxAsync(conn, clientId, identidadId, collectionId, chunkList);
                    }
                }
                finally
                {
                    await conn.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Shared cut-over between row-by-row and unnest inserts in the session and data-source paths.
        /// </summary>
        private const int BatchInsertThreshold = 10;

        /// <summary>
        /// Valida que los chunks tengan embeddings válidos antes de indexar.
        /// </summary>
        private static void ValidateChunks(List<RagChunk> chunks)
        {
            // Every chunk is checked before the first write. For example, a list whose third chunk
            // has embedding [0.2, NaN] throws here, naming index 1, and nothing is inserted.
            foreach (var chunk in chunks)
            {
                if (chunk.Embedding is null || chunk.Embedding.Length == 0)
                {
                    throw new ArgumentException(
                        $"Chunk {chunk.Id} has no embedding. Calculate embeddings before indexing.",
                        nameof(chunks));
                }

                // Validar que no haya valores inválidos (NaN, Infinity)
                for (int i = 0; i < chunk.Embedding.Length; i++)
                {
                    var val = chunk.Embedding[i];
                    if (float.IsNaN(val) || float.IsInfinity(val))
                    {
                        throw new ArgumentException(
                            $"Chunk {chunk.Id} has invalid embedding value at index {i}: {val}. " +
                            "Embeddings cannot contain NaN or Infinity.",
                            nameof(chunks));
                    }
                }
            }
        }

        /// <summary>
        /// Inserta chunks uno por uno (mejor para datasets pequeños).
        /// </summary>
        private async Task IndexChunksIndividualAsync(
            NpgsqlConnection conn,
            int clientId,
            int identidadId,
            Guid collectionId,
            List<RagChunk> chunks)
        {
            // Runs one INSERT per chunk inside the session transaction, so chunks earlier in the
            // list are visible to later statements. A duplicate id within the list makes the later
            // chunk overwrite the earlier one.
            foreach (var chunk in chunks)
            {
                // The embedding was checked non-empty by ValidateChunks, so the null-forgiving
                // operator relies on that call having run first.
                var embeddingText = FormatEmbeddingForPgVector(chunk.Embedding!);

                // On an existing id only content, title, summary, metadata, embedding and
                // timestamp are replaced. Collection, client, identity, document_id and
                // chunk_index keep their stored values, so an id cannot be moved to another
                // document or owner through this upsert.
                await conn.ExecuteAsync(@"
                    INSERT INTO rag_chunk
                        (id, coleccion_id, client_id, id_entidad, document_id, chunk_index, content, local_title, summary, metadata, embedding, creado_en)
                    VALUES
                        (@id, @coleccion_id, @client_id, @id_entidad, @document_id, @chunk_index, @content, @local_title, @summary, @metadata::jsonb, @embedding::vector, now())
                    ON CONFLICT (id) DO UPDATE SET
                        content = EXCLUDED.content,
                        local_title = EXCLUDED.local_title,
                        summary = EXCLUDED.summary,
                        metadata = EXCLUDED.metadata,
                        embedding = EXCLUDED.embedding,
                        creado_en = now();",
                    new
                    {
                        id = chunk.Id != Guid.Empty ? chunk.Id : Guid.NewGuid(),
                        coleccion_id = collectionId,
                        client_id = clientId,
                        id_entidad = identidadId,
                        document_id = chunk.DocumentId,
                        chunk_index = chunk.ChunkIndex,
                        content = chunk.Content,
                        local_title = chunk.LocalTitle,
                        summary = chunk.Summary,
                        metadata = JsonSerializer.Serialize(chunk.Metadata ?? new Dictionary<string, string>()),
                        embedding = embeddingText
                    },
                    transaction: _db!.Transaction);
            }
        }

        /// <summary>
        /// Inserta chunks en lote usando unnest (mejor para datasets grandes).
        /// </summary>
        private async Task IndexChunksBatchAsync(
            NpgsqlConnection conn,
            int clientId,
            int identidadId,
            Guid collectionId,
            List<RagChunk> chunks)
        {
            // Preparar arrays para batch insert
            var ids = new Guid[chunks.Count];
            // Builds one array per column, all of length chunks.Count, so the unnest calls in the
            // statement below expand in step and row i takes element i of every array.
            var documentIds = new string[chunks.Count];
            var chunkIndices = new int[chunks.Count];
            var contents = new string[chunks.Count];
            var localTitles = new string[chunks.Count];
            var summaries = new string[chunks.Count];
            var metadatas = new string[chunks.Count];
            var embeddings = new string[chunks.Count];

            for (int i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i];
                // A chunk with an empty id gets a new Guid, so re-indexing such a chunk always
                // inserts a new row instead of updating one.
                ids[i] = chunk.Id != Guid.Empty ? chunk.Id : Guid.NewGuid();
                documentIds[i] = chunk.DocumentId;
                chunkIndices[i] = chunk.ChunkIndex;
                contents[i] = chunk.Content;
                localTitles[i] = chunk.LocalTitle;
                summaries[i] = chunk.Summary;
                // Null metadata is stored as the JSON object {} rather than SQL null, so the JSONB
                // filters in SearchAsync see an empty object.
                metadatas[i] = JsonSerializer.Serialize(chunk.Metadata ?? new Dictionary<string, string>());
                embeddings[i] = FormatEmbeddingForPgVector(chunk.Embedding!);
            }

            // One statement inserts every row. PostgreSQL rejects an ON CONFLICT DO UPDATE that
            // would update the same row twice in one statement, so two chunks with the same id in
            // one batch make this statement fail and the transaction roll back.
            await conn.ExecuteAsync(@"
                INSERT INTO rag_chunk
                    (id, coleccion_id, client_id, id_entidad, document_id, chunk_index, content, local_title, summary, metadata, embedding, creado_en)
                SELECT
                    unnest(@ids),
                    @coleccion_id,
                    @client_id,
                    @id_entidad,
                    unnest(@document_ids),
                    unnest(@chunk_indices),
                    unnest(@contents),
                    unnest(@local_titles),
                    unnest(@summaries),
                    unnest(@metadatas)::jsonb,
                    unnest(@embeddings)::vector,
                    now()
                ON CONFLICT (id) DO UPDATE SET
                    content = EXCLUDED.content,
                    local_title = EXCLUDED.local_title,
                    summary = EXCLUDED.summary,
                    metadata = EXCLUDED.metadata,
                    embedding = EXCLUDED.embedding,
                    creado_en = now();",
                new
                {
                    ids,
                    coleccion_id = collectionId,
                    client_id = clientId,
                    id_entidad = identidadId,
                    document_ids = documentIds,
                    chunk_indices = chunkIndices,
                    contents = contents,
                    local_titles = localTitles,
                    summaries = summaries,
                    metadatas = metadatas,
                    embeddings = embeddings
                },
                transaction: _db!.Transaction);
        }

        /// <summary>
        /// Inserta chunks uno por uno sin transacción (modo Desktop/UI).
        /// </summary>
        private async Task IndexChunksIndividualNoTxAsync(
            NpgsqlConnection conn,
            int clientId,
            int identidadId,
            Guid collectionId,
            List<RagChunk> chunks,
            System.Data.IDbTransaction? transaction = null)
        {
            // Same SQL as the session variant, but the transaction comes from the caller:
            // IndexChunksAsync passes none, while ReplaceDocumentChunksAsync passes its own
            // transaction.
            foreach (var chunk in chunks)
            {
                var embeddingText = FormatEmbeddingForPgVector(chunk.Embedding!);

                await conn.ExecuteAsync(@"
                    INSERT INTO rag_chunk
                        (id, coleccion_id, client_id, id_entidad, document_id, chunk_index, content, local_title, summary, metadata, embedding, creado_en)
                    VALUES
                        (@id, @coleccion_id, @client_id, @id_entidad, @document_id, @chunk_index, @content, @local_title, @summary, @metadata::jsonb, @embedding::vector, now())
                    ON CONFLICT (id) DO UPDATE SET
                        content = EXCLUDED.content,
                        local_title = EXCLUDED.local_title,
                        summary = EXCLUDED.summary,
                        metadata = EXCLUDED.metadata,
                        embedding = EXCLUDED.embedding,
                        creado_en = now();",
                    new
                    {
                        id = chunk.Id != Guid.Empty ? chunk.Id : Guid.NewGuid(),
                        coleccion_id = collectionId,
                        client_id = clientId,
                        id_entidad = identidadId,
                        document_id = chunk.DocumentId,
                        chunk_index = chunk.ChunkIndex,
                        content = chunk.Content,
                        local_title = chunk.LocalTitle,
                        summary = chunk.Summary,
                        metadata = JsonSerializer.Serialize(chunk.Metadata ?? new Dictionary<string, string>()),
                        embedding = embeddingText
                    },
                    transaction: transaction);
            }
        }

        /// <summary>
        /// Inserta chunks en lote sin transacción (modo Desktop/UI).
        /// </summary>
        private async Task IndexChunksBatchNoTxAsync(
            NpgsqlConnection conn,
            int clientId,
            int identidadId,
            Guid collectionId,
            List<RagChunk> chunks,
            System.Data.IDbTransaction? transaction = null)
        {
            // Same column arrays and unnest statement as the session batch variant, but with the
            // caller-supplied transaction or none.
            var ids = new Guid[chunks.Count];
            var documentIds = new string[chunks.Count];
            var chunkIndices = new int[chunks.Count];
            var contents = new string[chunks.Count];
            var localTitles = new string[chunks.Count];
            var summaries = new string[chunks.Count];
            var metadatas = new string[chunks.Count];
            var embeddings = new string[chunks.Count];

            for (int i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i];
                ids[i] = chunk.Id != Guid.Empty ? chunk.Id : Guid.NewGuid();
                documentIds[i] = chunk.DocumentId;
                chunkIndices[i] = chunk.ChunkIndex;
                contents[i] = chunk.Content;
                localTitles[i] = chunk.LocalTitle;
                summaries[i] = chunk.Summary;
                metadatas[i] = JsonSerializer.Serialize(chunk.Metadata ?? new Dictionary<string, string>());
                embeddings[i] = FormatEmbeddingForPgVector(chunk.Embedding!);
            }

            // As one statement, this insert is atomic even without a transaction: either every row
            // in the batch is written or none is.
            await conn.ExecuteAsync(@"
                INSERT INTO rag_chunk
                    (id, coleccion_id, client_id, id_entidad, document_id, chunk_index, content, local_title, summary, metadata, embedding, creado_en)
                SELECT
                    unnest(@ids),
                    @coleccion_id,
                    @client_id,
                    @id_entidad,
                    unnest(@document_ids),
                    unnest(@chunk_indices),
                    unnest(@contents),
                    unnest(@local_titles),
                    unnest(@summaries),
                    unnest(@metadatas)::jsonb,
                    unnest(@embeddings)::vector,
                    now()
                ON CONFLICT (id) DO UPDATE SET
                    content = EXCLUDED.content,
                    local_title = EXCLUDED.local_title,
                    summary = EXCLUDED.summary,
                    metadata = EXCLUDED.metadata,
                    embedding = EXCLUDED.embedding,
                    creado_en = now();",
                new
                {
                    ids,
                    coleccion_id = collectionId,
                    client_id = clientId,
                    id_entidad = identidadId,
                    document_ids = documentIds,
                    chunk_indices = chunkIndices,
                    contents = contents,
                    local_titles = localTitles,
                    summaries = summaries,
                    metadatas = metadatas,
                    embeddings = embeddings
                },
                transaction: transaction);
        }

        /// <summary>
        /// Búsqueda vectorial con pgvector, opcionalmente híbrida con búsqueda por palabras clave.
        /// </summary>
        public async Task<IReadOnlyList<RagSearchResult>> SearchAsync(
            int clientId,
            string identidad,
            Guid collectionId,
            float[] queryEmbedding,
            int topK = 10,
            RagSearchFilters? filters = null,
            CancellationToken ct = default,
            string? keywordQuery = null,
            float hybridWeight = 0.5f)
        {
            // The checks run before the semaphore is taken, so bad arguments never hold up other
            // searches that share the session.
            if (clientId <= 0) throw new ArgumentException("ClientId must be greater than zero.", nameof(clientId));
            if (string.IsNullOrWhiteSpace(identidad)) throw new ArgumentException("Identidad cannot be empty.", nameof(identidad));
            if (queryEmbedding is null || queryEmbedding.Length == 0) throw new ArgumentException("Query embedding cannot be empty.", nameof(queryEmbedding));

            // Convertir identidad string a int (ajustar según tipo de BD)
            if (!int.TryParse(identidad, out int identidadId))
                throw new ArgumentException($"Identidad '{identidad}' cannot be converted to integer.", nameof(identidad));

            // In session mode this waits for any other search or read running on the same store to
            // release the connection.
            var conn = await GetConnectionAsync(ct);
            try
            {
                // The query vector is sent as text and cast with ::vector in the SQL. Its length
                // must match the stored embeddings' dimension, or pgvector raises an error.
                var embeddingText = FormatEmbeddingForPgVector(queryEmbedding);

                // Binder de parámetros principal
                var parameters = new DynamicParameters();
                // These four parameters are referenced by both query shapes below, and the filter
                // SQL may add more parameters to the same DynamicParameters instance.
                parameters.Add("coleccion_id", collectionId);
                parameters.Add("client_id", clientId);
                parameters.Add("id_entidad", identidadId);
                parameters.Add("embedding", embeddingText);

                // The filter clauses are built once and appended unchanged to every WHERE that
                // scans rag_chunk: once in the plain query, and twice in the hybrid query.
                var filterSql = new StringBuilder();

                // 1. Filtros JSONB legacy y tipados
                if (filters?.MetadataContains != null && filters.MetadataContains.Count > 0)
                {
                    // JSONB containment: a filter {"area":"legal"} matches stored metadata
                    // {"area":"legal","tipo":"acta"} but not metadata lacking the key.
                    var filterJson = JsonSerializer.Serialize(filters.MetadataContains);
                    filterSql.Append(" AND metadata @> @metadata_contains::jsonb");
                    parameters.Add("metadata_contains", filterJson);
                }

                if (filters?.MetadataEquals != null && filters.MetadataEquals.Count > 0)
                {
                    int index = 0;
                    foreach (var equalsFilter in filters.MetadataEquals)
                    {
                        // The key cannot be a bind parameter inside ->>, so it is checked against
                        // the allowlist and interpolated as a literal. Only the value travels as a
                        // parameter, named filter_value_0, filter_value_1 and so on.
                        var escapedKey = EscapeJsonKey(equalsFilter.Key);
                        var paramName = $"filter_value_{index}";
                        var paramRef = $"@{paramName}";
                        // A row whose metadata lacks the key yields null for ->>, so the equality
                        // is not true and the row is excluded.
                        filterSql.Append($" AND metadata->>'{escapedKey}' = {paramRef}");
                        parameters.Add(paramName, equalsFilter.Value);
                        index++;
                    }
                }

                // 2. Filtro dinámico de DocumentIds (Document-First RAG)
                if (filters?.DocumentIds != null && filters.DocumentIds.Count > 0)
                {
                    // The list is sent as one array parameter and matched with ANY, so duplicate
                    // ids in the list have no effect on the result.
                    filterSql.Append(" AND document_id = ANY(@document_ids)");
                    parameters.Add("document_ids", filters.DocumentIds.ToArray());
                }

                // 3. Filtros avanzados (Advanced Filters del studio)
                if (filters?.AdvancedFilters != null && filters.AdvancedFilters.Count > 0)
                {
                    int index = 0;
                    foreach (var filter in filters.AdvancedFilters)
                    {
                        // A blank key is skipped before the index increments, so parameter names
                        // stay consecutive among the filters actually added.
                        if (string.IsNullOrWhiteSpace(filter.Key)) continue;

                        var paramName = $"adv_filter_{index}";
                        var paramRef = $"@{paramName}";
                        var escapedKey = EscapeJsonKey(filter.Key);

                        // An operator not listed below appends no SQL and binds nothing, but the
                        // index still advances.
                        switch (filter.Operator)
                        {
                            case MetadataFilterOperator.Equals:
                                filterSql.Append($" AND metadata->>'{escapedKey}' = {paramRef}");
                                // The value is compared as text, so FilterText renders true as
                                // "true" and 1.5 as "1.5" to match how the metadata was stored.
                                parameters.Add(paramName, FilterText(filter.Value));
                                break;
                            case MetadataFilterOperator.NotEquals:
                                // Like Equals, a row without the key gives null here and is
                                // excluded, so NotEquals keeps only rows that have the key with a
                                // different value.
                                filterSql.Append($" AND metadata->>'{escapedKey}' != {paramRef}");
                                parameters.Add(paramName, FilterText(filter.Value));
                                break;
                            case MetadataFilterOperator.GreaterThan:
                                // Both sides are cast to numeric. A missing key gives null and
                                // excludes the row; stored text that is not a number makes the
                                // cast raise an error for the whole query when that row is
                                // evaluated.
                                filterSql.Append($" AND (metadata->>'{escapedKey}')::numeric > {paramRef}::numeric");
                                // The value is bound with its own type and then cast to numeric in
                                // SQL, so a number or a numeric string such as "10" both compare
                                // numerically.
                                parameters.Add(paramName, filter.Value);
                                break;
                            case MetadataFilterOperator.GreaterThanOrEqual:
                                filterSql.Append($" AND (metadata->>'{escapedKey}')::numeric >= {paramRef}::numeric");
                                parameters.Add(paramName, filter.Value);
                                break;
                            case MetadataFilterOperator.LessThan:
                                filterSql.Append($" AND (metadata->>'{escapedKey}')::numeric < {paramRef}::numeric");
                                parameters.Add(paramName, filter.Value);
                                break;
                            case MetadataFilterOperator.LessThanOrEqual:
                                filterSql.Append($" AND (metadata->>'{escapedKey}')::numeric <= {paramRef}::numeric");
                                parameters.Add(paramName, filter.Value);
                                break;
                            case MetadataFilterOperator.Contains:
                                // Stored metadata values are text, so Contains matches a row whose
                                // value under the key contains Value as a substring ("ab" in "xaby").
                                filterSql.Append($" AND strpos(metadata->>'{escapedKey}', {paramRef}) > 0");
                                parameters.Add(paramName, FilterText(filter.Value));
                                break;
                            case MetadataFilterOperator.In:
                                filterSql.Append($" AND metadata->>'{escapedKey}' = ANY({paramRef})");
                                // A string is also IEnumerable (of char), so it is excluded here
                                // and bound as a single-element array instead of being split into
                                // characters. Items are compared as text through FilterText, and
                                // null items stay null.
                                if (filter.Value is System.Collections.IEnumerable enumerable && filter.Value is not string)
                                {
                                    // Each item is rendered as text so it compares against ->>
                                    // output. For example, the list [1, 2] becomes {"1","2"} and
                                    // matches stored values "1" or "2".
                                    var list = new List<string?>();
                                    foreach (var item in enumerable) list.Add(FilterText(item));
                                    parameters.Add(paramName, list.ToArray());
                                }
                                else
                                {
                                    // A single value, including a string, becomes a one-element
                                    // array, so In with "legal" behaves like Equals.
                                    parameters.Add(paramName, new[] { FilterText(filter.Value) });
                                }
                                break;
                        }

                        index++;
                    }
                }

                var sql = new StringBuilder();
                // A blank or null keywordQuery selects the plain vector query, and hybridWeight is
                // then ignored.
                if (string.IsNullOrWhiteSpace(keywordQuery))
                {
                    // Consulta estándar vectorial por similitud coseno
                    sql.Append(@"SELECT
    id,
    document_id,
    chunk_index,
    content,
    local_title,
    summary,
    metadata,
    1 - (embedding <=> @embedding::vector) AS score
FROM rag_chunk
WHERE coleccion_id = @coleccion_id
  AND client_id = @client_id
  AND id_entidad = @id_entidad");
                    // Owner and collection predicates come first, and the filter clauses are
                    // appended with leading AND, so they narrow only this tenant's rows.
                    sql.Append(filterSql);

                    if (filters?.MinScore != null)
                    {
                        // The score is cosine similarity, 1 minus pgvector's cosine distance,
                        // ranging from -1 to 1. A MinScore of 0.75 keeps rows with distance 0.25
                        // or less.
                        sql.Append(" AND 1 - (embedding <=> @embedding::vector) >= @min_score");
                        parameters.Add("min_score", filters.MinScore.Value);
                    }

                    // Ascending distance puts the most similar chunks first, and topK caps how
                    // many rows are returned.
                    sql.Append(@"
ORDER BY embedding <=> @embedding::vector
LIMIT @topK;");
                    parameters.Add("topK", topK);
                }
                else
                {
                    // Consulta híbrida con Reciprocal Rank Fusion (RRF)
                    parameters.Add("keyword_query", keywordQuery);
                    // hybridWeight weights the semantic term and 1 - hybridWeight weights the
                    // keyword term. With 0.7, a chunk at semantic rank 2 alone scores 0.7/62 ≈
                    // 0.0113, while one at keyword rank 1 alone scores 0.3/61 ≈ 0.0049.
                    parameters.Add("semantic_weight", hybridWeight);
                    parameters.Add("topK", topK);
                    
                    // Para el RRF escaneamos K*10 chunks en el sub-query para asegurar el intercambio de rankings
                    parameters.Add("scan_limit", topK * 10);

                    // RANK runs over all filtered rows of this tenant before LIMIT, so the kept
                    // rows carry ranks 1 to scan_limit, and tied distances share a rank. With topK
                    // 10, each branch keeps at most 100 candidates.
                    sql.Append(@"WITH vector_search AS (
    SELECT id,
           RANK() OVER (ORDER BY embedding <=> @embedding::vector) as semantic_rank
    FROM rag_chunk
    WHERE coleccion_id = @coleccion_id
      AND client_id = @client_id
      AND id_entidad = @id_entidad");
                    // The same filters are applied to both branches, so a chunk excluded by a
                    // filter can enter the fusion from neither side.
                    sql.Append(filterSql);
                    // Title and content are parsed with the Spanish text-search configuration, and
                    // plainto_tsquery requires all of the query's stemmed words. A query made only
                    // of stop words matches nothing, leaving the fusion semantic-only.
                    sql.Append(@"
    ORDER BY embedding <=> @embedding::vector
    LIMIT @scan_limit
),
keyword_search AS (
    SELECT id,
           RANK() OVER (ORDER BY ts_rank(to_tsvector('spanish', COALESCE(local_title, '') || ' ' || content), plainto_tsquery('spanish', @keyword_query)) DESC) as keyword_rank
    FROM rag_chunk
    WHERE coleccion_id = @coleccion_id
      AND client_id = @client_id
      AND id_entidad = @id_entidad
      AND to_tsvector('spanish', COALESCE(local_title, '') || ' ' || content) @@ plainto_tsquery('spanish', @keyword_query)");
                    sql.Append(filterSql);
                    // The full outer join keeps chunks found by only one branch, and the missing
                    // rank contributes 0. A chunk at semantic rank 1 and keyword rank 3 with
                    // weight 0.5 scores 0.5/61 + 0.5/63 ≈ 0.0161.
                    sql.Append(@"
    ORDER BY keyword_rank
    LIMIT @scan_limit
),
rrf_scores AS (
    SELECT 
        COALESCE(v.id, k.id) as chunk_id,
        COALESCE(1.0 / (60.0 + v.semantic_rank), 0.0) * @semantic_weight +
        COALESCE(1.0 / (60.0 + k.keyword_rank), 0.0) * (1.0 - @semantic_weight) as rrf_score
    FROM vector_search v
    FULL OUTER JOIN keyword_search k ON v.id = k.id
)
SELECT 
    c.id, c.document_id, c.chunk_index, c.content, c.local_title, c.summary, c.metadata,
    r.rrf_score as score
FROM rrf_scores r
JOIN rag_chunk c ON c.id = r.chunk_id");

                    // Here MinScore is compared with the fused score, not cosine similarity. With
                    // a weight between 0 and 1 the fused score is at most 1/61 ≈ 0.0164, reached
                    // when a chunk is ranked first in both branches.
                    if (filters?.MinScore != null)
                    {
                        sql.Append(" WHERE r.rrf_score >= @min_score");
                        parameters.Add("min_score", filters.MinScore.Value);
                    }

                    sql.Append(@"
ORDER BY r.rrf_score DESC
LIMIT @topK;");
                }

                // The rows are dynamic, so the property names used below must match the column
                // aliases selected in both query shapes, including score.
                var rows = await conn.QueryAsync(sql.ToString(), parameters);

                var results = new List<RagSearchResult>();
                // Metadata arriving as JSON text is deserialized, and a dictionary is converted
                // with null values turned into empty strings. Any other shape, or JSON null, gives
                // an empty dictionary.
                foreach (var row in rows)
                {
                    // Deserializar metadata solo para este chunk
                    var metadata = row.metadata is string metadataStr
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(metadataStr) ?? new Dictionary<string, string>()
                        : row.metadata is IDictionary<string, object> dict
                            ? dict.ToDictionary(k => k.Key, v => v.Value?.ToString() ?? string.Empty)
                            : new Dictionary<string, string>();

                    // ClientId and Identidad are copied from the arguments rather than read from
                    // the row; the WHERE clauses guarantee they match.
                    results.Add(new RagSearchResult
                    {
                        ChunkId = row.id,
                        ClientId = clientId,
                        Identidad = identidad,
                        DocumentId = row.document_id,
                        ChunkIndex = row.chunk_index,
                        Content = row.content,
                        LocalTitle = row.local_title as string,
                        Summary = row.summary as string,
                        Metadata = metadata,
                        Score = (double)row.score
                    });
                }

                return results;
            }
            finally
            {
                await ReleaseConnectionAsync(conn);
            }
        }

        /// <summary>
        /// Elimina todos los chunks de un documento específico.
        /// Útil para re-indexar documentos actualizados.
        /// </summary>
        public async Task<int> DeleteDocumentChunksAsync(
            int clientId,
            string identidad,
            Guid collectionId,
            string documentId,
            CancellationToken ct = default)
        {
            // All four checks, including the integer parse, run before a connection is taken.
            if (clientId <= 0) throw new ArgumentException("ClientId must be greater than zero.", nameof(clientId));
            if (string.IsNullOrWhiteSpace(identidad)) throw new ArgumentException("Identidad cannot be empty.", nameof(identidad));
            if (string.IsNullOrWhiteSpace(documentId)) throw new ArgumentException("DocumentId cannot be empty.", nameof(documentId));
            if (!int.TryParse(identidad, out int identidadId)) throw new ArgumentException($"Identidad '{identidad}' cannot be converted to integer.", nameof(identidad));

            var conn = await GetConnectionAsync(ct);
            try
            {
                // Returns the number of rows deleted, which is 0 when the document has no chunks
                // in this collection for this owner.
                return await conn.ExecuteAsync(@"
                    DELETE FROM rag_chunk
                    WHERE coleccion_id = @coleccion_id
                      AND client_id = @client_id
                      AND id_entidad = @id_entidad
                      AND document_id = @document_id;",
                    new
                    {
                        coleccion_id = collectionId,
                        client_id = clientId,
                        id_entidad = identidadId,
                        document_id = documentId
                    });
            }
            finally
            {
                await ReleaseConnectionAsync(conn);
            }
        }

        /// <summary>
        /// Re-indexa un documento: elimina chunks antiguos e inserta nuevos en una sola transacción.
        /// </summary>
        public async Task<int> ReplaceDocumentChunksAsync(
            int clientId,
            string identidad,
            Guid collectionId,
            string documentId,
            IEnumerable<RagChunk> chunks,
            CancellationToken ct = default)
        {
            // The chunks are validated before identidad is parsed, so a bad embedding is reported
            // before an unparsable identidad.
            if (clientId <= 0) throw new ArgumentException("ClientId must be greater than zero.", nameof(clientId));
            if (string.IsNullOrWhiteSpace(identidad)) throw new ArgumentException("Identidad cannot be empty.", nameof(identidad));
            if (string.IsNullOrWhiteSpace(documentId)) throw new ArgumentException("DocumentId cannot be empty.", nameof(documentId));
            
            var chunkList = chunks.ToList();
            ValidateChunks(chunkList);
            
            if (!int.TryParse(identidad, out int identidadId)) throw new ArgumentException($"Identidad '{identidad}' cannot be converted to integer.", nameof(identidad));

            // Modo web: usa IDbSession con transacción
            if (_db != null)
            {
                // The delete and the insert helpers below both run on this session transaction,
                // which must be begun before either statement.
                var conn = await _db.OpenAsync(ct);
                await _db.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);

                // Delete and insert share one ReadCommitted transaction, so other sessions see
                // either the old set of chunks or the new one, never a document with none. An
                // empty chunks list passes validation and deletes the document.
                try
                {
                    // 1. Eliminar chunks antiguos del documento
                    var deleted = await conn.ExecuteAsync(@"
                        DELETE FROM rag_chunk
                        WHERE coleccion_id = @coleccion_id
                          AND client_id = @client_id
                          AND id_entidad = @id_entidad
                          AND document_id = @document_id;",
                        new
                        {
                            coleccion_id = collectionId,
                            client_id = clientId,
                            id_entidad = identidadId,
                            document_id = documentId
                        },
                        transaction: _db.Transaction);

                    // 2. Insertar nuevos chunks
                    if (chunkList.Count < BatchInsertThreshold)
                    {
                        await IndexChunksIndividualAsync(conn, clientId, identidadId, collectionId, chunkList);
                    }
                    else
                    {
                        // From ten chunks up the unnest batch is used, so a duplicate id within
                        // chunks fails the statement and rolls back the delete as well.
                        await IndexChunksBatchAsync(conn, clientId, identidadId, collectionId, chunkList);
                    }

                    await _db.CommitAsync(ct);
                    // The return value is the number of old chunks deleted. Chunks whose ids
                    // already exist elsewhere are updated in place but keep their old document_id.
                    return deleted;
                }
                catch
                {
                    await _db.RollbackAsync(ct);
                    await _db.ResetParaReintentoAsync();
                    throw;
                }
            }
            // Modo Desktop/UI: usa NpgsqlDataSource con transacción manual
            else
            {
                // In data-source mode a transaction is still opened here, unlike IndexChunksAsync,
                // so the delete and insert stay atomic in this mode too.
                var conn = await _dataSource!.OpenConnectionAsync(ct);
                try
                {
                    await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
                    try
                    {
                        // 1. Eliminar chunks antiguos del documento
                        var deleted = await conn.ExecuteAsync(@"
                            DELETE FROM rag_chunk
                            WHERE coleccion_id = @coleccion_id
                              AND client_id = @client_id
                              AND id_entidad = @id_entidad
                              AND document_id = @document_id;",
                            new
                            {
                                coleccion_id = collectionId,
                                client_id = clientId,
                                id_entidad = identidadId,
                                document_id = documentId
                            },
                            transaction: tx);

                        // 2. Insertar nuevos chunks
                        if (chunkList.Count < BatchInsertThreshold)
                        {
                            // The helper receives tx explicitly, so the inserts join the same
                            // transaction as the delete.
                            await IndexChunksIndividualNoTxAsync(conn, clientId, identidadId, collectionId, chunkList, tx);
                        }
                        else
                        {
                            await IndexChunksBatchNoTxAsync(conn, clientId, identidadId, collectionId, chunkList, tx);
                        }

                        await tx.CommitAsync(ct);
                        return deleted;
                    }
                    catch
                    {
                        // Rollback runs before the connection is disposed in the outer finally,
                        // and the original exception is rethrown.
                        await tx.RollbackAsync(ct);
                        throw;
                    }
                }
                finally
                {
                    await conn.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Verifica si un documento existe en la colección.
        /// Útil para decidir si indexar o re-indexar.
        /// </summary>
        public async Task<bool> DocumentExistsAsync(
            int clientId,
            string identidad,
            Guid collectionId,
            string documentId,
            CancellationToken ct = default)
        {
            if (clientId <= 0) throw new ArgumentException("ClientId must be greater than zero.", nameof(clientId));
            if (string.IsNullOrWhiteSpace(identidad)) throw new ArgumentException("Identidad cannot be empty.", nameof(identidad));
            if (string.IsNullOrWhiteSpace(documentId)) throw new ArgumentException("DocumentId cannot be empty.", nameof(documentId));
            if (!int.TryParse(identidad, out int identidadId)) throw new ArgumentException($"Identidad '{identidad}' cannot be converted to integer.", nameof(identidad));

            var conn = await GetConnectionAsync(ct);
            try
            {
                // EXISTS stops at the first matching chunk and returns a single boolean, so the
                // cost does not grow with the number of chunks.
                return await conn.ExecuteScalarAsync<bool>(@"
                    SELECT EXISTS(
                        SELECT 1 FROM rag_chunk
                        WHERE coleccion_id = @coleccion_id
                          AND client_id = @client_id
                          AND id_entidad = @id_entidad
                          AND document_id = @document_id
                        LIMIT 1
                    );",
                    new
                    {
                        coleccion_id = collectionId,
                        client_id = clientId,
                        id_entidad = identidadId,
                        document_id = documentId
                    });
            }
            finally
            {
                await ReleaseConnectionAsync(conn);
            }
        }

        /// <summary>
        /// Recupera fragmentos por sus índices absolutos en una colección.
        /// </summary>
        public async Task<IReadOnlyList<RagChunk>> GetChunksByDocumentIndicesAsync(
            int clientId,
            string identidad,
            Guid collectionId,
            string documentId,
            IEnumerable<int> indices,
            CancellationToken ct = default)
        {
            if (clientId <= 0) throw new ArgumentException("ClientId must be greater than zero.", nameof(clientId));
            if (string.IsNullOrWhiteSpace(identidad)) throw new ArgumentException("Identidad cannot be empty.", nameof(identidad));
            if (string.IsNullOrWhiteSpace(documentId)) throw new ArgumentException("DocumentId cannot be empty.", nameof(documentId));

            var indexList = indices.ToList();
            // An empty index list returns an empty array before identidad is parsed and without
            // opening a connection.
            if (indexList.Count == 0) return Array.Empty<RagChunk>();

            if (!int.TryParse(identidad, out int identidadId)) 
                throw new ArgumentException($"Identidad '{identidad}' cannot be converted to integer.", nameof(identidad));

            var conn = await GetConnectionAsync(ct);
            try
            {
                // Indices absent from the document are skipped, and repeated indices return the
                // row once. Indices [5, 3, 3, 99] on a document without chunk 99 return chunks 3
                // then 5, in ascending order.
                var rows = await conn.QueryAsync(@"
                    SELECT id, document_id, chunk_index, content, local_title, summary, metadata
                    FROM rag_chunk
                    WHERE coleccion_id = @coleccion_id
                      AND client_id = @client_id
                      AND id_entidad = @id_entidad
                      AND document_id = @document_id
                      AND chunk_index = ANY(@indices)
                    ORDER BY chunk_index ASC;",
                    new
                    {
                        coleccion_id = collectionId,
                        client_id = clientId,
                        id_entidad = identidadId,
                        document_id = documentId,
                        indices = indexList.ToArray()
                    });

                var results = new List<RagChunk>();
                foreach (var row in rows)
                {
                    // Null metadata falls back to "{}" and so yields an empty dictionary. The
                    // embedding column is not selected, so the returned chunks carry no embedding.
                    var metadata = JsonSerializer.Deserialize<Dictionary<string, string>>(row.metadata as string ?? "{}") ?? new Dictionary<string, string>();

                    results.Add(new RagChunk
                    {
                        Id = row.id,
                        ClientId = clientId,
                        Identidad = identidad,
                        DocumentId = row.document_id,
                        ChunkIndex = row.chunk_index,
                        Content = row.content,
                        LocalTitle = row.local_title as string,
                        Summary = row.summary as string,
                        Metadata = metadata
                    });
                }

                return results;
            }
            finally
            {
                await ReleaseConnectionAsync(conn);
            }
        }

        /// <summary>
        /// Formatea un float[] a formato pgvector: [0.1,0.2,0.3]
        /// Usa InvariantCulture para garantizar punto decimal como separador.
        /// </summary>
        private static string FormatEmbeddingForPgVector(float[] embedding)
        {
            // Elements are joined with commas inside brackets in the invariant culture, so [0.1f,
            // -2f] becomes "[0.1,-2]" even under a culture that writes decimals with a comma.
            var sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < embedding.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(embedding[i].ToString(CultureInfo.InvariantCulture));
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Allowlist estricta para claves de metadatos cuando se interpolan en SQL (metadata->>'clave').
        /// Rechazar cualquier clave con caracteres peligrosos aquí es la defensa principal contra
        /// inyección JSON/SQL.
        /// Letras, dígitos, guion bajo, punto, guiones y espacios son suficientes para metadatos legítimos.
        /// </summary>
        private static readonly Regex JsonKeyAllowlist = GuardRegex.Create(
            @"^[\p{L}\p{Nd}_.\- ]{1,128}$",
            RegexOptions.None);

        /// <summary>
        /// Valor de filtro como texto, tal como la ingesta guarda los metadatos: booleanos como los
        /// escribe JSON ("true"/"false") y números en la cultura invariante.
        /// </summary>
        private static string? FilterText(object? value) => value switch
        {
            bool b => b ? "true" : "false",
            sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal
                => Convert.ToString(value, CultureInfo.InvariantCulture),
            _ => value?.ToString()
        };

        /// <summary>
        /// Valida una clave de filtro de metadatos y devuelve su forma segura para interpolar
        /// en SQL como '...'. Se lanza ArgumentException si la clave no cumple el allowlist;
        /// el escape de '' y \ se aplica solo como defensa en profundidad tras el allowlist.
        /// </summary>
        internal static string EscapeJsonKey(string key)
        {
            // Keys are 1 to 128 characters of Unicode letters, decimal digits, underscore, dot,
            // hyphen or space. "fecha_doc" passes, while "a'b" or "x;y" throws before any SQL is
            // built.
            if (string.IsNullOrEmpty(key) || !JsonKeyAllowlist.IsMatch(key))
            {
                throw new ArgumentException(
                    $"Clave de filtro de metadatos rechazada: '{key}'. " +
                    "Solo se permiten claves de 1 a 128 caracteres con letras o dígitos (Unicode), " +
                    "guion bajo, punto, guion y espacio; sin comillas, barras, punto y coma ni otros caracteres especiales.",
                    nameof(key));
            }

            // Neither a quote nor a backslash can pass the allowlist above, so for every accepted
            // key these replacements return it unchanged.
            return key.Replace("'", "''").Replace("\\", "\\\\");
        }

        // ==================== GraphRAG Support ====================

        /// <summary>
        /// Indexa el resultado de extracción de grafo en las tablas rag_graph_node y rag_graph_edge.
        /// </summary>
        public async Task IndexGraphAsync(
            int clientId,
            string identidad,
            Guid collectionId,
            GraphExtractionResult graph,
            CancellationToken ct = default)
        {
            // A null graph, or one with no nodes and no relationships, returns before identidad is
            // parsed and without opening a connection.
            if (clientId <= 0) throw new ArgumentException("ClientId must be greater than zero.", nameof(clientId));
            if (string.IsNullOrWhiteSpace(identidad)) throw new ArgumentException("Identidad cannot be empty.", nameof(identidad));
            if (graph == null || (graph.Nodes.Count == 0 && graph.Relationships.Count == 0)) return;

            if (!int.TryParse(identidad, out int identidadId))
                throw new ArgumentException($"Identidad '{identidad}' cannot be converted to integer.", nameof(identidad));

            // Nodes and edges are written in one ReadCommitted transaction in session mode and in
            // one transaction on a fresh connection in data-source mode, so a failure leaves
            // neither part written.
            if (_db != null)
            {
                var conn = await _db.OpenAsync(ct);
                await _db.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);

                try
                {
                    await IndexGraphInternalAsync(conn, clientId, identidadId, collectionId, graph);
                    await _db.CommitAsync(ct);
                }
                catch
                {
                    // This rollback path rethrows without resetting the session, unlike the chunk
                    // write methods.
                    await _db.RollbackAsync(ct);
                    throw;
                }
            }
            else
            {
                var conn = await _dataSource!.OpenConnectionAsync(ct);
                try
                {
                    // The transaction is begun without an isolation level argument, so the
                    // connection's default applies here.
                    await using var tx = await conn.BeginTransactionAsync(ct);
                    try
                    {
                        await IndexGraphInternalAsync(conn, clientId, identidadId, collectionId, graph);
                        await tx.CommitAsync(ct);
                    }
                    catch
                    {
                        await tx.RollbackAsync(ct);
                        throw;
                    }
                }
                finally
                {
                    await conn.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Writes all nodes first and then all edges, each as its own statement, on the connection
        /// passed in. The transaction argument is _db?.Transaction, which is null when the store
        /// was built from a data source.
        /// </summary>
        private async Task IndexGraphInternalAsync(
            NpgsqlConnection conn, int clientId, int identidadId, Guid collectionId, GraphExtractionResult graph)
        {
            // Insertar/Actualizar Nodos
            if (graph.Nodes.Count > 0)
            {
                foreach (var node in graph.Nodes)
                {
                    // On an existing node id, a null new description keeps the stored one, and
                    // properties merge with jsonb ||, where new keys win. {"a":1,"b":2} merged
                    // with {"b":3} gives {"a":1,"b":3}. Label, type and owner columns keep their
                    // stored values.
                    await conn.ExecuteAsync(@"
                        INSERT INTO rag_graph_node (id, label, type, description, properties, coleccion_id, client_id, id_entidad)
                        VALUES (@id, @label, @type, @description, @properties::jsonb, @coleccion_id, @client_id, @id_entidad)
                        ON CONFLICT (id) DO UPDATE SET
                            description = COALESCE(EXCLUDED.description, rag_graph_node.description),
                            properties = rag_graph_node.properties || EXCLUDED.properties;",
                        new
                        {
                            id = node.Id,
                            label = node.Label,
                            type = node.Type,
                            description = node.Description,
                            properties = JsonSerializer.Serialize(node.Properties),
                            coleccion_id = collectionId,
                            client_id = clientId,
                            id_entidad = identidadId
                        },
                        transaction: _db?.Transaction);
                }
            }

            // Insertar Relaciones
            if (graph.Relationships.Count > 0)
            {
                foreach (var rel in graph.Relationships)
                {
                    // Edges have no conflict clause, so each call inserts every relationship
                    // again. Any constraint error aborts the graph transaction, nodes included.
                    await conn.ExecuteAsync(@"
                        INSERT INTO rag_graph_edge (source_node_id, target_node_id, type, description, properties, coleccion_id, client_id, id_entidad)
                        VALUES (@source_node_id, @target_node_id, @type, @description, @properties::jsonb, @coleccion_id, @client_id, @id_entidad);",
                        new
                        {
                            source_node_id = rel.SourceNodeId,
                            target_node_id = rel.TargetNodeId,
                            type = rel.Type,
                            description = rel.Description,
                            properties = JsonSerializer.Serialize(rel.Properties),
                            coleccion_id = collectionId,
                            client_id = clientId,
                            id_entidad = identidadId
                        },
                        transaction: _db?.Transaction);
                }
            }
        }

        /// <summary>
        /// Recupera RagChunks por sus IDs.
        /// </summary>
        public async Task<IReadOnlyList<RagChunk>> GetChunksByIdsAsync(
            int clientId,
            string identidad,
            Guid collectionId,
            IEnumerable<Guid> chunkIds,
            CancellationToken ct = default)
        {
            if (clientId <= 0) throw new ArgumentException("ClientId must be greater than zero.", nameof(clientId));
            if (string.IsNullOrWhiteSpace(identidad)) throw new ArgumentException("Identidad cannot be empty.", nameof(identidad));

            var idsList = chunkIds.ToList();
            // An empty id list returns an empty array before identidad is parsed and without
            // opening a connection.
            if (idsList.Count == 0) return Array.Empty<RagChunk>();

            if (!int.TryParse(identidad, out int identidadId))
                throw new ArgumentException($"Identidad '{identidad}' cannot be converted to integer.", nameof(identidad));

            var conn = await GetConnectionAsync(ct);
            try
            {
                // Ids belonging to another collection, client or identity are silently left out.
                // With no ORDER BY, the result order does not follow the order of chunkIds.
                var rows = await conn.QueryAsync(@"
                    SELECT id, document_id, chunk_index, content, local_title, summary, metadata
                    FROM rag_chunk
                    WHERE coleccion_id = @coleccion_id
                      AND client_id = @client_id
                      AND id_entidad = @id_entidad
                      AND id = ANY(@ids);",
                    new
                    {
                        coleccion_id = collectionId,
                        client_id = clientId,
                        id_entidad = identidadId,
                        ids = idsList.ToArray()
                    });

                var results = new List<RagChunk>();
                foreach (var row in rows)
                {
                    // As in GetChunksByDocumentIndicesAsync, null metadata becomes an empty
                    // dictionary and no embedding is loaded.
                    var metadata = JsonSerializer.Deserialize<Dictionary<string, string>>(row.metadata as string ?? "{}") ?? new Dictionary<string, string>();

                    results.Add(new RagChunk
                    {
                        Id = row.id,
                        ClientId = clientId,
                        Identidad = identidad,
                        DocumentId = row.document_id,
                        ChunkIndex = row.chunk_index,
                        Content = row.content,
                        LocalTitle = row.local_title as string,
                        Summary = row.summary as string,
                        Metadata = metadata
                    });
                }

                return results;
            }
            finally
            {
                await ReleaseConnectionAsync(conn);
            }
        }
    }
}
