/*
 * Declares schema migrations as a number paired with a SQL script: 4 creates users and audit
 * events, 5 the enterprise profile with its version history, attachments, qualifications and
 * master-data snapshots, 6 bank accounts with their versions, and 23 pricing-experience records.
 * The scripts lean on foreign keys to earlier tables (users, and orders for 23), so a script
 * expects the tables it references to come from migrations applied before it or within the set.
 */
namespace TradeAssistant.Core;
public static class EnterpriseMigrations
{
 /// <summary>
 /// normalized_name is UNIQUE, so two usernames that normalise alike cannot both exist; role is
 /// limited to Admin or User, failed_attempts starts at 0 and locked_until_utc may be null. Each
 /// audit row must name an existing user and stores its own and the previous entry's hash, while
 /// the AUTOINCREMENT sequence keeps insertion order and never reuses a number.
 /// </summary>
 public static readonly Migration Users=new(4,"""
CREATE TABLE users(id TEXT PRIMARY KEY,username TEXT NOT NULL,normalized_name TEXT NOT NULL UNIQUE,password_hash TEXT NOT NULL,role TEXT NOT NULL CHECK(role IN('Admin','User')),enabled INTEGER NOT NULL,security_stamp TEXT NOT NULL,failed_attempts INTEGER NOT NULL DEFAULT 0,locked_until_utc TEXT,created_utc TEXT NOT NULL,modified_utc TEXT NOT NULL);
CREATE TABLE audit_events(sequence INTEGER PRIMARY KEY AUTOINCREMENT,id TEXT NOT NULL UNIQUE,actor_id TEXT NOT NULL REFERENCES users(id),actor_name TEXT NOT NULL,action TEXT NOT NULL,target_id TEXT NOT NULL,before_json TEXT NOT NULL,after_json TEXT NOT NULL,occurred_utc TEXT NOT NULL,previous_hash TEXT NOT NULL,entry_hash TEXT NOT NULL);
""");
 /// <summary>
 /// The two triggers abort every UPDATE or DELETE on enterprise_profile_versions, so a history row
 /// stays once inserted; CHECK(id=1) allows only one current profile row, attachment paths are
 /// unique and purpose is limited to logo, license or qualification. master_data_snapshots names
 /// bank_account_versions before migration 6 creates it, which SQLite accepts because it checks
 /// foreign keys on writes rather than at CREATE TABLE, and a snapshot may carry no bank version.
 /// </summary>
 public static readonly Migration Enterprise=new(5,"""
CREATE TABLE enterprise_profile_versions(id TEXT PRIMARY KEY,revision INTEGER NOT NULL UNIQUE,data_json TEXT NOT NULL,created_utc TEXT NOT NULL,created_by TEXT NOT NULL REFERENCES users(id));
CREATE TRIGGER enterprise_version_update BEFORE UPDATE ON enterprise_profile_versions BEGIN SELECT RAISE(ABORT,'企业资料历史版本不可覆盖'); END;
CREATE TRIGGER enterprise_version_delete BEFORE DELETE ON enterprise_profile_versions BEGIN SELECT RAISE(ABORT,'企业资料历史版本不可删除'); END;
CREATE TABLE enterprise_profiles(id INTEGER PRIMARY KEY CHECK(id=1),revision INTEGER NOT NULL,version_id TEXT NOT NULL REFERENCES enterprise_profile_versions(id),data_json TEXT NOT NULL,modified_utc TEXT NOT NULL,modified_by TEXT NOT NULL REFERENCES users(id));
CREATE TABLE enterprise_attachments(id TEXT PRIMARY KEY,original_name TEXT NOT NULL,relative_path TEXT NOT NULL UNIQUE,sha256 TEXT NOT NULL,size INTEGER NOT NULL,purpose TEXT NOT NULL CHECK(purpose IN('logo','license','qualification')),created_utc TEXT NOT NULL,created_by TEXT NOT NULL REFERENCES users(id));
CREATE TABLE enterprise_qualifications(id TEXT PRIMARY KEY,revision INTEGER NOT NULL,data_json TEXT NOT NULL,modified_utc TEXT NOT NULL,modified_by TEXT NOT NULL REFERENCES users(id));
CREATE TABLE qualification_versions(id TEXT PRIMARY KEY,qualification_id TEXT NOT NULL REFERENCES enterprise_qualifications(id),revision INTEGER NOT NULL,data_json TEXT NOT NULL,created_utc TEXT NOT NULL,created_by TEXT NOT NULL REFERENCES users(id),UNIQUE(qualification_id,revision));
CREATE TABLE master_data_snapshots(id TEXT PRIMARY KEY,enterprise_version_id TEXT NOT NULL REFERENCES enterprise_profile_versions(id),bank_version_id TEXT REFERENCES bank_account_versions(id),payload_json TEXT NOT NULL,created_utc TEXT NOT NULL,created_by TEXT NOT NULL REFERENCES users(id));
""");
 /// <summary>
 /// Each account keeps enabled and approved as separate integer flags, and
 /// UNIQUE(bank_account_id,revision) allows one stored version per revision of an account.
 /// </summary>
 public static readonly Migration Banking=new(6,"""
CREATE TABLE bank_accounts(id TEXT PRIMARY KEY,revision INTEGER NOT NULL,beneficiary TEXT NOT NULL,currency TEXT NOT NULL,bank_name TEXT NOT NULL,bank_address TEXT NOT NULL,account_number TEXT NOT NULL,swift_bic TEXT NOT NULL,intermediary TEXT NOT NULL,notes TEXT NOT NULL,enabled INTEGER NOT NULL,approved INTEGER NOT NULL,created_utc TEXT NOT NULL,modified_utc TEXT NOT NULL,created_by TEXT NOT NULL REFERENCES users(id),modified_by TEXT NOT NULL REFERENCES users(id));
CREATE TABLE bank_account_versions(id TEXT PRIMARY KEY,bank_account_id TEXT NOT NULL REFERENCES bank_accounts(id),revision INTEGER NOT NULL,data_json TEXT NOT NULL,created_utc TEXT NOT NULL,created_by TEXT NOT NULL REFERENCES users(id),UNIQUE(bank_account_id,revision));
""");
}
/// <summary>
/// kind accepts only 'supplier' or 'allocation', and the (order_id,kind) index serves lookups by
/// order alone or by order and kind.
/// </summary>
public static class PricingExperienceMigration{public static readonly Migration Schema=new(23,"""
CREATE TABLE pricing_experience_records(id TEXT PRIMARY KEY,kind TEXT NOT NULL CHECK(kind IN('supplier','allocation')),order_id TEXT NOT NULL REFERENCES orders(id),data_json TEXT NOT NULL);
CREATE INDEX pricing_experience_order ON pricing_experience_records(order_id,kind);
""");}
