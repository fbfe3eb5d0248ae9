/*
 * Adds migration 27, which creates the schema for a separate AI balance in one script that the
 * inherited Applica runs on the caller's connection and transaction. Credit sits in lots per
 * account that track initial, spent and reserved amounts. Requests record a ceiling and a budget
 * against a job, and allocation rows tie each request's reservation and spending to specific lots.
 * Movements log amounts in microeuro, and responses are stored per request as blobs, with an
 * expiry that is indexed.
 */
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine.Migrazioni;
public sealed class M027SaldoAi : MigrazioneSql
{
    /// <summary>
    /// Requests, jobs and responses are keyed by account plus their own id, so reusing a request id
    /// within one account breaks the primary key, while the same id under another account does not.
    /// </summary>
    public override int Numero => 27;public override string Nome => "saldo AI separato, periodi pagati, prenotazioni e consumo idempotente";
    /// <summary>
    /// Impronta is the lowercase hex SHA-256 of this exact text, so any edit, even to whitespace,
    /// changes it. IF NOT EXISTS skips tables that already exist and leaves their columns
    /// unchanged.
    /// </summary>
    protected override string Sql => """
    CREATE TABLE IF NOT EXISTS ai_periodi_pagati (
        incasso_id TEXT PRIMARY KEY, conto_id TEXT NOT NULL, abbonamento_id TEXT NOT NULL,
        inizio TEXT NOT NULL, fine TEXT NOT NULL, postazioni INTEGER NOT NULL CHECK(postazioni>0),
        revocato INTEGER NOT NULL DEFAULT 0);
    CREATE TABLE IF NOT EXISTS ai_lotti (
        id TEXT PRIMARY KEY, conto_id TEXT NOT NULL, tipo TEXT NOT NULL, riferimento TEXT NOT NULL,
        iniziale INTEGER NOT NULL CHECK(iniziale>=0), speso INTEGER NOT NULL DEFAULT 0,
        prenotato INTEGER NOT NULL DEFAULT 0, revocato INTEGER NOT NULL DEFAULT 0,
        scade_il TEXT NOT NULL, creato_il TEXT NOT NULL);
    CREATE INDEX IF NOT EXISTS ix_ai_lotti_conto ON ai_lotti(conto_id);
    CREATE TABLE IF NOT EXISTS ai_lavori (
        conto_id TEXT NOT NULL, lavoro_id TEXT NOT NULL, budget INTEGER NOT NULL CHECK(budget>0),
        speso INTEGER NOT NULL DEFAULT 0, prenotato INTEGER NOT NULL DEFAULT 0,
        PRIMARY KEY(conto_id,lavoro_id));
    CREATE TABLE IF NOT EXISTS ai_richieste (
        conto_id TEXT NOT NULL, richiesta_id TEXT NOT NULL, lavoro_id TEXT NOT NULL,
        impronta TEXT NOT NULL, stato TEXT NOT NULL, massimo INTEGER NOT NULL,
        budget INTEGER NOT NULL, costo INTEGER NOT NULL DEFAULT 0, addebitato INTEGER NOT NULL DEFAULT 0,
        risposta_provider TEXT NOT NULL DEFAULT '', tariffa_json TEXT NOT NULL, consumo_json TEXT,
        creata_il TEXT NOT NULL, aggiornata_il TEXT NOT NULL, PRIMARY KEY(conto_id,richiesta_id));
    CREATE TABLE IF NOT EXISTS ai_allocazioni (
        conto_id TEXT NOT NULL, richiesta_id TEXT NOT NULL, lotto_id TEXT NOT NULL,
        prenotato INTEGER NOT NULL, speso INTEGER NOT NULL DEFAULT 0,
        PRIMARY KEY(conto_id,richiesta_id,lotto_id));
    CREATE TABLE IF NOT EXISTS ai_movimenti (
        id TEXT PRIMARY KEY, conto_id TEXT NOT NULL, tipo TEXT NOT NULL, microeuro INTEGER NOT NULL,
        riferimento TEXT NOT NULL, creato_il TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS ai_risposte (
        conto_id TEXT NOT NULL, richiesta_id TEXT NOT NULL, contenuto BLOB NOT NULL,
        nonce BLOB NOT NULL, tag BLOB NOT NULL, impronta BLOB NOT NULL,
        creata_il TEXT NOT NULL, scade_il TEXT NOT NULL, PRIMARY KEY(conto_id,richiesta_id),
        FOREIGN KEY(conto_id,richiesta_id) REFERENCES ai_richieste(conto_id,richiesta_id));
    CREATE INDEX IF NOT EXISTS ix_ai_risposte_scadenza ON ai_risposte(scade_il);
""";
}
