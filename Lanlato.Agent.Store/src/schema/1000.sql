-- Store schema 1000: every table, key and seeded row that the Store's statements use.
-- INSERTs name no columns, so column order here is the order of their VALUES lists.
-- Statements are split on semicolons and lines starting with "--" are dropped before they run.
CREATE TABLE schema_migrations(version INTEGER PRIMARY KEY, sha256 TEXT);
CREATE TABLE identity(singleton INTEGER PRIMARY KEY, organization_id TEXT, server_id TEXT, installation_id TEXT, computer TEXT);
CREATE TABLE endpoints(id TEXT PRIMARY KEY, address TEXT, port INTEGER, mapping_version INTEGER, verified INTEGER);
CREATE TABLE policy(singleton INTEGER PRIMARY KEY, version INTEGER, allowlist_json TEXT, sha256 TEXT);
CREATE TABLE cursors(source TEXT PRIMARY KEY, generation TEXT, record_id INTEGER);
CREATE TABLE collector_anchors(source TEXT PRIMARY KEY, anchor_sha256 TEXT);
CREATE TABLE dedup(event_key TEXT PRIMARY KEY, source TEXT, generation TEXT, record_id INTEGER, xml_sha256 TEXT, received_utc INTEGER);
-- Attempt and monitoring rows refer to their dedup row, and maintenance deletes a dedup row only once neither does.
CREATE TABLE attempts(event_key TEXT PRIMARY KEY REFERENCES dedup(event_key), endpoint_id TEXT, ip TEXT, counter_generation INTEGER, source_utc INTEGER, parser_version TEXT, classifier_version TEXT);
-- The counting window's lookup (ExplainAttemptLookup shows its plan).
CREATE INDEX attempts_window ON attempts(endpoint_id, ip, counter_generation, source_utc);
CREATE TABLE nla_flow_claims(generation TEXT, flow_record_id INTEGER, event_key TEXT, PRIMARY KEY(generation, flow_record_id));
CREATE TABLE counter_resets(endpoint_id TEXT, ip TEXT, generation INTEGER, cutoff_utc INTEGER, PRIMARY KEY(endpoint_id, ip));
CREATE TABLE bans(id TEXT PRIMARY KEY, endpoint_id TEXT, ip TEXT, counter_generation INTEGER, status TEXT, created_utc INTEGER, expires_utc INTEGER, removed_utc INTEGER, policy_version INTEGER, mapping_version INTEGER, attempts INTEGER);
CREATE TABLE effect_intents(id TEXT PRIMARY KEY REFERENCES bans(id), resource TEXT, status TEXT, fenced_utc INTEGER);
CREATE TABLE firewall_objects(rule_id TEXT PRIMARY KEY, ban_id TEXT REFERENCES bans(id), protocol INTEGER, local_address TEXT, local_port INTEGER, remote_ip TEXT, expires_utc INTEGER);
CREATE TABLE manual_unbans(ban_id TEXT PRIMARY KEY REFERENCES bans(id));
CREATE TABLE transaction_ledger(id TEXT PRIMARY KEY, operation TEXT, request_sha256 TEXT, result_json TEXT, created_utc INTEGER);
CREATE TABLE critical_outbox(id TEXT PRIMARY KEY, kind TEXT, target_id TEXT REFERENCES bans(id), created_utc INTEGER, acknowledged_utc INTEGER);
CREATE TABLE monitoring_outbox(id TEXT PRIMARY KEY, event_key TEXT REFERENCES dedup(event_key), event_type TEXT, occurred_utc INTEGER, payload_json TEXT, created_utc INTEGER, acknowledged_utc INTEGER);
-- Deleting a dedup row looks its children up by this key.
CREATE INDEX monitoring_outbox_event ON monitoring_outbox(event_key);
CREATE TABLE monitoring_overflow(singleton INTEGER PRIMARY KEY, dropped_count INTEGER, first_source_utc INTEGER, last_source_utc INTEGER, first_recorded_utc INTEGER, last_recorded_utc INTEGER, reason TEXT);
CREATE TABLE access_enforcement_state(singleton INTEGER PRIMARY KEY, last_server_sequence INTEGER);
-- Read with a required row: no batch has been staged yet.
INSERT INTO access_enforcement_state VALUES(1, 0);
CREATE TABLE access_policy_inbox(singleton INTEGER PRIMARY KEY, sequence INTEGER, received_utc INTEGER, payload_json TEXT, payload_sha256 TEXT);
-- At most one acknowledgement per lease and digest.
CREATE TABLE access_policy_ack_outbox(id TEXT PRIMARY KEY, batch_sequence INTEGER, grant_id TEXT, lease_id TEXT, lease_epoch INTEGER, policy_digest TEXT, status TEXT, error_code TEXT, policy_json TEXT, created_utc INTEGER, UNIQUE(lease_id, policy_digest));
CREATE TABLE access_relay_snapshot(singleton INTEGER PRIMARY KEY, server_time_utc INTEGER, received_utc INTEGER, payload_json TEXT, payload_sha256 TEXT);
CREATE TABLE access_relay_claims(session_id TEXT PRIMARY KEY, ticket_sha256 TEXT, claimed_utc INTEGER);
CREATE TABLE access_local_leases(lease_id TEXT PRIMARY KEY, grant_id TEXT, resource_id TEXT, lease_epoch INTEGER, policy_digest TEXT, phase TEXT, starts_utc INTEGER, expires_utc INTEGER, policy_json TEXT, updated_utc INTEGER);
CREATE TABLE access_renewal_predecessors(lease_id TEXT PRIMARY KEY, target_digest TEXT, previous_policy_json TEXT);
CREATE TABLE access_renewal_receipts(lease_id TEXT, policy_digest TEXT, completed_utc INTEGER, PRIMARY KEY(lease_id, policy_digest));
CREATE TABLE access_effect_receipts(lease_id TEXT, effect TEXT, policy_digest TEXT, completed_utc INTEGER, PRIMARY KEY(lease_id, effect));
PRAGMA user_version=1000;
