/*
 * Manages export business orders and the workflow attached to each one. It validates and persists
 * order drafts, creates a versioned flow of task nodes per order, recomputes which nodes can run,
 * and keeps a list of guided to-dos in step with nodes, waits, guidance rules and other services
 * on the session. Public methods take session.Gate, check a permission, validate, and then write
 * inside session.Db.Write. Most internal helpers take no lock of their own. Orders, nodes and
 * to-dos are stored as JSON and carry revision counters for optimistic concurrency. Data changes
 * go through Invalidate, which marks dependent nodes for recheck, and then Refresh, which
 * recomputes node states, syncs to-dos and derives whether the order is waiting.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
namespace TradeAssistant.Core;
#region Services
/// <summary>
/// Every piece of state lives behind the injected session: the database, authorization, the lock
/// object and the sibling services such as Pricing, Baselines and Inspection. The class holds no
/// mutable fields of its own.
/// </summary>
public sealed class OrderService(AppSession session)
{
	/// <summary>
	/// All JSON in this class, whether stored or compared, goes through these options. Enums are
	/// therefore written as names, and the equality checks that compare Json(a) with Json(b) rely
	/// on both sides being serialized the same way.
	/// </summary>
	internal readonly static JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };
	internal static string Json<T>(T value) => JsonSerializer.Serialize(value, JsonOptions);
	/// <summary>
	/// Throws InvalidDataException when deserialization yields null, for example when the stored
	/// text is the JSON literal null. Callers never receive a null object.
	/// </summary>
	internal static T Decode<T>(string value) => JsonSerializer.Deserialize<T>(value, JsonOptions) ?? throw new InvalidDataException("业务数据无法读取。");
	/// <summary>
	/// Produces ISO 8601 round-trip UTC strings of fixed format. Strings in this format sort in
	/// time order, which ORDER BY started_utc in WaitsInternal relies on.
	/// </summary>
	static string Now => DateTime.UtcNow.ToString("O");
	/// <summary>
	/// Produces 32 lowercase hex characters with no hyphens. It is used for order, node, task,
	/// snapshot, wait and to-do ids.
	/// </summary>
	static string Id() => Guid.NewGuid().ToString("N");
	/// <summary>
	/// Returns the current user only when they hold EditOrders. Every mutating path starts here, or
	/// with ManageUsers for flow and guidance administration.
	/// </summary>
	UserInfo Actor() => session.Auth.Require(Permission.EditOrders);
	/// <summary>
	/// Missing orders raise ArgumentException rather than returning null, so callers can use the
	/// result directly. SingleOrDefault also throws if more than one row shares the id.
	/// </summary>
	BusinessOrder ReadOrder(string id) => session.Db.Query("SELECT data_json FROM orders WHERE id=$id", r => Decode<BusinessOrder>(r.GetString(0)), ("$id", id)).SingleOrDefault() ?? throw new ArgumentException("业务不存在。");
	/// <summary>
	/// Completed, Cancelled and Archived are terminal. Paused is deliberately not included here, so
	/// the Editable and Refresh checks test Paused separately.
	/// </summary>
	static bool Frozen(OrderStatus status) => status is OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.Archived;
	/// <summary>
	/// Guards every edit path. Orders in a terminal state or Paused reject edits, so ChangeStatus
	/// is the only way back to an editable state.
	/// </summary>
	static void Editable(BusinessOrder order) { if (Frozen(order.Status) || order.Status == OrderStatus.Paused) throw new InvalidOperationException("该业务已暂停或结束，请先恢复为进行中再操作。"); }
	public BusinessOrder Get(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return ReadOrder(id); } }

	/// <summary>
	/// An empty search string matches every order, because string.Contains with an empty value is
	/// true. A null isTest disables the test-data filter.
	/// </summary>
	public IReadOnlyList<BusinessOrder> Search(string search = "", bool? isTest = null)
	{
		lock (session.Gate)
		{
			session.Auth.Require(Permission.ReadEnterprise);
			// Rows come back newest first by updated_utc, with business_number breaking ties.
			// Orders that session.Beta reports as cleaned are always hidden, and the free-text
			// match runs over number, country, customer snapshot name and every item name,
			// ignoring case.
			return [.. session.Db.Query("SELECT data_json FROM orders ORDER BY updated_utc DESC,business_number DESC", r => Decode<BusinessOrder>(r.GetString(0)))
					.Where(o => !session.Beta.Cleaned(o.Id) && (isTest is null || session.Beta.IsTest(o.Id) == isTest))
					.Where(o => new[] { o.Number, o.Country, o.CustomerSnapshot?.Name ?? "" }.Concat(o.Items.Select(i => i.Name)).Any(x => x.Contains(search, StringComparison.OrdinalIgnoreCase)))];
		}
	}

	/// <summary>
	/// Normalizes a draft before it is stored. It checks sizes, resolves product references to a
	/// specific master version, assigns ids to new item lines and rejects line ids that do not
	/// belong to the previous order. A null previous means creation, so any supplied line id is
	/// rejected.
	/// </summary>
	OrderDraft Validate(OrderDraft draft, BusinessOrder? previous)
	{
		if (draft.Items.Length is < 1 or > 100) throw new ArgumentException("一笔业务需要1～100个产品。");
		// Only Country is trimmed on the returned draft. Progress and custom field values keep
		// their whitespace.
		if (draft.Country.Length > 200 || draft.Progress.Length > 200 || draft.Fields.Count > 100) throw new ArgumentException("基础资料过长。");
		var items = new List<OrderItem>();
		foreach (var value in draft.Items)
		{
			if (!Enum.IsDefined(value.QuantityStatus)) throw new ArgumentException("数量信息状态无效。");
			// A null Quantity passes this check because the pattern < 0 does not match null. An
			// unknown quantity is therefore allowed unless the status says it is confirmed.
			if (value.Quantity is < 0 || value.Unit.Length > 100) throw new ArgumentException("数量不能为负，单位最多100字。");
			if (value.QuantityStatus == InformationStatus.CONFIRMED && value.Quantity is null) throw new ArgumentException("已确认数量必须填写数字。");
			MasterRecord? product = null;
			string? productVersion = null;
			// For lines linked to a master product, the stored name and snapshot come from the
			// chosen product version, not from the text the user typed.
			if (value.ProductId is not null)
			{
				var selected = session.Masters.Get(value.ProductId) ?? throw new ArgumentException("所选产品不存在。");
				if (selected.Kind != "product") throw new ArgumentException("所选产品不存在。");
				// A disabled product is rejected for new lines but tolerated when the same
				// ProductId already appears on the previous order. This lets existing orders keep
				// editing lines that reference retired products.
				if (!selected.Enabled && !(previous?.Items.Any(x => x.ProductId == value.ProductId) ?? false)) throw new ArgumentException("不能新增已停用产品。");
				// With no ProductVersionId, the first entry returned by Versions is used. With an
				// explicit id, that version must exist or the draft is rejected.
				var version = session.Masters.Versions(value.ProductId).FirstOrDefault(v => value.ProductVersionId is null || v.Id == value.ProductVersionId) ?? throw new ArgumentException("所选产品版本不存在。");
				product = version.Data;
				productVersion = version.Id;
			}
			// Example: a line with ProductId null and Name "  Valve  " becomes "Valve". A blank
			// name, or one over 500 characters, is rejected.
			var name = product?.Name ?? value.Name.Trim();
			if (name.Length is < 1 or > 500) throw new ArgumentException("请填写卖什么（产品名称）。");
			// An empty Id marks a brand-new line, which gets a fresh id. A non-empty Id must match
			// a line on the previous order, which is checked on the next line.
			var id = value.Id.Length == 0 ? Id() : value.Id;
			if (value.Id.Length > 0 && !(previous?.Items.Any(x => x.Id == value.Id) ?? false)) throw new ArgumentException("产品行标识不属于当前业务。");
			items.Add(value with { Id = id, Name = name, ProductSnapshot = product, ProductVersionId = productVersion });
		}
		// Catches a draft that repeats the same existing line id twice. Fresh ids cannot collide.
		if (items.Select(i => i.Id).Distinct().Count() != items.Count) throw new ArgumentException("产品行不能重复。");
		// Custom fields are limited to key length 1–100, value length up to 8000, and a defined
		// information status.
		foreach ((var key, var value) in draft.Fields) if (key.Length is < 1 or > 100 || value.Value.Length > 8000 || !Enum.IsDefined(value.Status)) throw new ArgumentException("字段内容或信息状态无效。");
		return draft with { Country = draft.Country.Trim(), Items = [.. items] };
	}

	/// <summary>
	/// Builds the stored field map: custom fields from the draft, then six derived keys written by
	/// the indexer initializer. The derived keys overwrite any custom field of the same name, such
	/// as a user field called "Country". Flow conditions and Invalidate match on these key names.
	/// </summary>
	Dictionary<string, OrderField> Fields(OrderDraft draft) => new(draft.Fields)
	{
		["Products"] = new(
			Json(draft.Items.Select(x => new { ProductId = x.ProductId, VersionId = x.ProductVersionId, Name = x.Name })),
			InformationStatus.CONFIRMED),
		["Country"] = new(draft.Country, draft.Country.Length == 0 ? InformationStatus.UNKNOWN : InformationStatus.CONFIRMED),
		["Quantity"] = new(Json(draft.Items.Select(x => new { Item = x.Id, x.Quantity, Status = x.QuantityStatus })), draft.Items.All(x => x.QuantityStatus == InformationStatus.CONFIRMED) ? InformationStatus.CONFIRMED : InformationStatus.UNKNOWN),
		["Unit"] = new(string.Join(" / ", draft.Items.Select(x => x.Unit)), draft.Items.All(x => x.Unit.Length > 0) ? InformationStatus.CONFIRMED : InformationStatus.UNKNOWN),
		["Customer"] = new(draft.CustomerId ?? "", draft.CustomerId is null ? InformationStatus.UNKNOWN : InformationStatus.CONFIRMED),
		["Progress"] = new(draft.Progress, InformationStatus.CONFIRMED)
	};

	/// <summary>
	/// Resolves the customer snapshot stored on the order. When the customer id is unchanged from
	/// the previous order, the old snapshot is kept even if that customer has since been disabled
	/// or edited. A new choice must be an enabled master record of kind "customer". A null id means
	/// the customer is unknown.
	/// </summary>
	MasterRecord? Customer(string? id, BusinessOrder? previous)
	{
		if (id is null) return null;
		if (previous?.CustomerId == id) return previous.CustomerSnapshot;
		var customer = session.Masters.Get(id);
		if (customer is null || customer.Kind != "customer" || !customer.Enabled) throw new ArgumentException("请选择启用的客户，或暂时未知。");
		return customer;
	}
	#region Order Lifecycle
	/// <summary>
	/// Creates an order together with its flow. The order number is allocated from a per-year
	/// counter, the order row is stored with a snapshot, the order is flagged for beta tracking, a
	/// flow instance and one node per definition node are inserted, and then Refresh computes the
	/// first node states and to-dos.
	/// </summary>
	public BusinessOrder Create(OrderDraft draft)
	{
		lock (session.Gate)
		{
			var actor = Actor();
			draft = Validate(draft, null);
			var customer = Customer(draft.CustomerId, null);
			// New orders always use the highest registered flow definition version. Validation and
			// the customer lookup run before the write block, so invalid input throws before
			// anything is written.
			var definition = Definition(Convert.ToInt32(session.Db.Scalar("SELECT MAX(version) FROM flow_definitions")));
			return session.Db.Write(() =>
			{
				// The year comes from local time, while every stored timestamp is UTC.
				var year = DateTime.Now.Year;
				// Upserts the counter row: the first order of a year inserts 1, and later orders
				// increment last_number. Reading the value back on the next line gives this
				// order's number.
				session.Db.Execute("INSERT INTO order_sequences VALUES($year,1) ON CONFLICT(year) DO UPDATE SET last_number=last_number+1", ("$year", year));
				var sequence = Convert.ToInt64(session.Db.Scalar("SELECT last_number FROM order_sequences WHERE year=$year", ("$year", year)));
				// Example: sequence 42 in a given year formats as "EXP-<year>-000042". D6 pads to
				// six digits; longer numbers are not truncated.
				var order = new BusinessOrder { Id = Id(), Number = $"EXP-{year}-{sequence:D6}", Revision = 1, Status = OrderStatus.Draft, CreatedUtc = Now, UpdatedUtc = Now, CustomerId = draft.CustomerId, CustomerSnapshot = customer, Country = draft.Country, Progress = draft.Progress, Items = draft.Items, Fields = Fields(draft) };
				// The order row must exist before the nodes and Refresh, because Refresh and
				// SyncGuidance read the order and its nodes back from the database.
				PersistOrder(order, actor, true);
				session.Beta.MarkNew(order.Id, draft.IsTest);
				var flowId = Id();
				// The software version and the flow definition version are recorded once at
				// creation. The same $v value fills both the created and the current flow version
				// columns; only UpgradeFlow later changes the current one.
				session.Db.Execute("INSERT INTO flow_instances VALUES($id,$o,$s,$v,$v,$t)", ("$id", flowId), ("$o", order.Id), ("$s", Versions.Software), ("$v", definition.Version), ("$t", Now));
				foreach (var node in definition.Nodes) InsertNode(order.Id, flowId, definition.Version, node, actor);
				Refresh(order, actor);
				session.Audit.Append(actor, "创建业务", order.Id, null, order);
				Remember(order.Id);
				// Re-reads the order, because Refresh may already have persisted a newer revision
				// or status.
				return ReadOrder(order.Id);
			});
		}
	}
	/// <summary>
	/// Upserts the order row. On conflict, business_number and created_utc keep their first values.
	/// When snapshot is true it also rewrites the per-line item rows and appends a full JSON
	/// snapshot tagged with the revision and the acting user. Every call in this class passes true.
	/// </summary>
	void PersistOrder(BusinessOrder order, UserInfo actor, bool snapshot)
	{
		session.Db.Execute("INSERT INTO orders(id,business_number,status,revision,data_json,created_utc,updated_utc) VALUES($id,$n,$s,$r,$j,$c,$t) ON CONFLICT(id) DO UPDATE SET status=excluded.status,revision=excluded.revision,data_json=excluded.data_json,updated_utc=excluded.updated_utc", ("$id", order.Id), ("$n", order.Number), ("$s", order.Status.ToString()), ("$r", order.Revision), ("$j", Json(order)), ("$c", order.CreatedUtc), ("$t", order.UpdatedUtc));
		if (!snapshot) return;
		// Item rows are deleted and reinserted rather than diffed, so lines removed from the order
		// disappear from order_items.
		session.Db.Execute("DELETE FROM order_items WHERE order_id=$id", ("$id", order.Id));
		foreach (var item in order.Items)
			session.Db.Execute("INSERT INTO order_items VALUES($id,$o,$p,$v,$j)", ("$id", item.Id), ("$o", order.Id), ("$p", (object?)item.ProductId ?? DBNull.Value), ("$v", (object?)item.ProductVersionId ?? DBNull.Value), ("$j", Json(item)));
		session.Db.Execute("INSERT INTO order_snapshots VALUES($id,$o,$r,'core',$j,$t,$u)", ("$id", Id()), ("$o", order.Id), ("$r", order.Revision), ("$j", Json(order)), ("$t", Now), ("$u", actor.Id));
	}
	/// <summary>
	/// Edits an order's basic data under optimistic concurrency: the caller's revision must equal
	/// the stored one. The new field map is diffed against the old one to decide which flow nodes
	/// need a recheck and whether pricing becomes stale.
	/// </summary>
	public BusinessOrder Update(string id, int revision, OrderDraft draft)
	{
		lock (session.Gate)
		{
			var actor = Actor();
			var before = ReadOrder(id);
			Editable(before);
			if (before.Revision != revision) throw new InvalidOperationException("业务资料已变化，请重新打开后编辑。");
			// The baseline check sees the raw draft before Validate normalizes it.
			session.Baselines.ProtectOrder(before, draft);
			draft = Validate(draft, before);
			// Once a deal baseline exists, item lines are frozen to the stored ones; the submitted
			// items were only validated and are then discarded. Country, customer and the other
			// fields still change.
			if (session.Baselines.Current(id) is not null) draft = draft with { Items = before.Items };
			var order = before with { Revision = before.Revision + 1, UpdatedUtc = Now, CustomerId = draft.CustomerId, CustomerSnapshot = Customer(draft.CustomerId, before), Country = draft.Country, Progress = draft.Progress, Items = draft.Items, Fields = Fields(draft) };
			// Compares each key present on either side by its JSON. A key that exists on only one
			// side serializes as null there, so added and removed fields also count as changed.
			var changed = before.Fields.Keys.Union(order.Fields.Keys).Where(k => Json(before.Fields.GetValueOrDefault(k)) != Json(order.Fields.GetValueOrDefault(k))).ToArray();
			return session.Db.Write(() =>
			{
				PersistOrder(order, actor, true);
				Invalidate(order, changed, actor);
				// Only these five keys make the current pricing stale. Progress or custom field
				// changes leave pricing alone.
				if (changed.Intersect(["Products", "Quantity", "Unit", "Country", "Customer"]).Any()) session.Pricing.InvalidateOrder(id, "订单资料发生变化，请同步并重算新报价版本");
				Refresh(order, actor);
				session.Audit.Append(actor, "修改业务基础信息", id, before, new { Order = order, Changed = changed });
				return ReadOrder(id);
			});
		}
	}
	/// <summary>
	/// Turns an order back into an editable draft, reusing its existing item line ids so Validate
	/// accepts them as belonging to the order.
	/// </summary>
	public static OrderDraft DraftOf(BusinessOrder order) => new() { CustomerId = order.CustomerId, Country = order.Country, Progress = order.Progress, Items = order.Items, Fields = order.Fields };
	/// <summary>
	/// Moves an order between statuses manually. Terminal states can only move on to Archived, and
	/// Archived can only be reached from a terminal state. Completed requires every node to be
	/// complete or skipped, and Waiting requires at least one open wait. Setting the current status
	/// again returns without writing, after the reason has been validated.
	/// </summary>
	public void ChangeStatus(string id, OrderStatus status, string reason)
	{
		lock (session.Gate)
		{
			var actor = Actor();
			var before = ReadOrder(id);
			if (!Enum.IsDefined(status) || string.IsNullOrWhiteSpace(reason) || reason.Length > 2000) throw new ArgumentException("请填写状态变更原因。");
			if (before.Status == status) return;
			if (before.Status is OrderStatus.Archived or OrderStatus.Completed or OrderStatus.Cancelled)
			{
				if (status != OrderStatus.Archived) throw new InvalidOperationException("已结束业务只能归档，不能重新执行本版流程。");
			}
			else if (status == OrderStatus.Archived) throw new InvalidOperationException("请先完成或取消业务再归档。");
			// Example: nodes in the states COMPLETE, SKIPPED and AVAILABLE block Completed because
			// of the AVAILABLE node.
			if (status == OrderStatus.Completed && NodesInternal(id).Any(n => n.Status is not (NodeStatus.COMPLETE or NodeStatus.SKIPPED))) throw new InvalidOperationException("仍有未结束的任务，不能标记已完成。");
			if (status == OrderStatus.Waiting && !WaitsInternal(id).Any(w => w.EndedUtc is null)) throw new InvalidOperationException("没有等待事项，请在任务中记录等待。");
			session.Db.Write(() =>
			{
				var changed = before with { Status = status, Revision = before.Revision + 1, UpdatedUtc = Now };
				PersistOrder(changed, actor, true);
				session.Audit.Append(actor, "改变业务状态", id, before, new { Order = changed, Reason = reason });
				// Node states are recomputed only for statuses where work continues. Pausing,
				// finishing or archiving leaves nodes and to-dos as they were.
				if (!Frozen(status) && status != OrderStatus.Paused) Refresh(changed, actor);
				return 0;
			});
		}
	}
	/// <summary>
	/// Returns every stored snapshot in revision order. Snapshots come from PersistOrder, which
	/// appends one on each call.
	/// </summary>
	public BusinessOrder[] Snapshots(string id)
	{
		lock (session.Gate)
		{
			session.Auth.Require(Permission.ReadEnterprise);
			return [.. session.Db.Query("SELECT data_json FROM order_snapshots WHERE order_id=$id ORDER BY revision", r => Decode<BusinessOrder>(r.GetString(0)), ("$id", id))];
		}
	}
	#endregion
	#region Flow Default
	/// <summary>
	/// Loads the built-in flow definition from an embedded resource. A missing resource raises
	/// InvalidDataException.
	/// </summary>
	public static FlowDefinition DefaultDefinition()
	{
		using var stream = typeof(OrderService).Assembly.GetManifestResourceStream("TradeAssistant.Core.Flows.flow-v1.json") ?? throw new InvalidDataException("缺少基础流程定义。");
		using var streamReader = new StreamReader(stream); return Decode<FlowDefinition>(streamReader.ReadToEnd());
	}
	/// <summary>
	/// Installs the built-in definition under the lock without a Db.Write block or an audit entry.
	/// Because InstallDefinition ignores identical content, calling this again is harmless.
	/// </summary>
	internal void InitializeFlow() { lock (session.Gate) InstallDefinition(DefaultDefinition()); }
	/// <summary>
	/// Rejects malformed flow definitions. Node counts must be 1–200, stages 1–7, and node versions
	/// at least 1. Prerequisites and next links must name other existing nodes. Conditions may use
	/// only the four operators that Matches understands. A node with blocking conditions needs a
	/// message, and prerequisite links must not form a cycle.
	/// </summary>
	static void ValidateDefinition(FlowDefinition definition)
	{
		if (definition.Version < 1 || definition.Nodes.Length is < 1 or > 200) throw new ArgumentException("流程版本或节点数量无效。");
		// ToDictionary throws ArgumentException on a repeated NodeId, so duplicate nodes are
		// rejected here too.
		var map = definition.Nodes.ToDictionary(n => n.NodeId);
		foreach (var node in definition.Nodes)
		{
			if (node.NodeId.Length is < 1 or > 100 || node.Name.Length is < 1 or > 200 || node.Stage is < 1 or > 7 || node.NodeVersion < 1) throw new ArgumentException("节点标识、名称、版本或阶段无效。");
			if ((node.Prerequisites.Concat(node.Next)).Any(id => !map.ContainsKey(id) || id == node.NodeId)) throw new ArgumentException("节点关系指向不存在节点或自身。");
			foreach (var condition in node.EntryConditions.Concat(node.CompletionConditions).Concat(node.SkipConditions).Concat(node.BlockingConditions).Concat(node.AppliesWhen))
				if (condition.Key.Length is < 1 or > 100 || condition.Operator is not ("confirmed" or "not_confirmed" or "equals" or "not_equals")) throw new ArgumentException("条件仅支持字段确认状态和相等判断。");
			if (node.BlockingConditions.Length > 0 && string.IsNullOrWhiteSpace(node.BlockingMessage)) throw new ArgumentException("阻断规则必须说明原因及解决方向。");
		}
		var done = new HashSet<string>(); var active = new HashSet<string>();
		// Depth-first search over prerequisites. active holds the current path and done holds
		// nodes already proven acyclic. Example: A needs B and B needs A: Visit(A) adds A,
		// Visit(B) adds B, and Visit(A) then fails to add A again and throws.
		void Visit(string key) { if (done.Contains(key)) return; if (!active.Add(key)) throw new ArgumentException("流程依赖不能成环。"); foreach (var prerequisite in map[key].Prerequisites) Visit(prerequisite); active.Remove(key); done.Add(key); }
		foreach (var key in map.Keys) Visit(key);
	}
	/// <summary>
	/// Published flow versions are immutable. The SHA-256 of the serialized definition is stored,
	/// so re-installing the same version with identical content is a no-op, while different content
	/// for that version throws.
	/// </summary>
	void InstallDefinition(FlowDefinition definition)
	{
		ValidateDefinition(definition);
		// The hash covers JSON produced with JsonOptions. A definition that would serialize
		// differently, for example with reordered nodes, counts as different content.
		var json = Json(definition); var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
		var current = (string?)session.Db.Scalar("SELECT sha256 FROM flow_definitions WHERE version=$v", ("$v", definition.Version));
		if (current is not null) { if (current != hash) throw new InvalidDataException("已发布流程版本不可覆盖，请新增版本。"); return; }
		session.Db.Execute("INSERT INTO flow_definitions VALUES($v,$j,$h,$t)", ("$v", definition.Version), ("$j", json), ("$h", hash), ("$t", Now));
	}
	/// <summary>
	/// Registering a new flow version requires ManageUsers. Existing orders keep their version
	/// until UpgradeFlow is called.
	/// </summary>
	public void RegisterFlow(FlowDefinition definition)
	{
		lock (session.Gate)
		{
			var actor = session.Auth.Require(Permission.ManageUsers);
			session.Db.Write(() =>
			{
				InstallDefinition(definition);
				session.Audit.Append(actor, "登记流程版本", definition.Version.ToString(), null, definition);
				return 0;
			});
		}
	}
	/// <summary>
	/// Loads a definition by version. Unlike the other readers, it performs no permission check.
	/// </summary>
	public FlowDefinition Definition(int version) { lock (session.Gate) return session.Db.Query("SELECT data_json FROM flow_definitions WHERE version=$v", r => Decode<FlowDefinition>(r.GetString(0)), ("$v", version)).SingleOrDefault() ?? throw new ArgumentException("流程版本不存在。"); }
	/// <summary>
	/// Single throws unless the order has exactly one flow instance row, which Create inserts.
	/// </summary>
	public FlowInstance Flow(string orderId) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return session.Db.Query("SELECT id,order_id,software_version,created_flow_version,flow_version FROM flow_instances WHERE order_id=$id", r => new FlowInstance(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetInt32(4)), ("$id", orderId)).Single(); } }
	/// <summary>
	/// Nodes are returned sorted by node_id text. Recommend and Refresh see them in this order.
	/// </summary>
	List<FlowNode> NodesInternal(string orderId) => session.Db.Query("SELECT data_json FROM flow_node_instances WHERE order_id=$o ORDER BY node_id", r => Decode<FlowNode>(r.GetString(0)), ("$o", orderId));
	#endregion
	/// <summary>
	/// ReadOrder is called only to fail with a clear error for unknown orders before listing nodes.
	/// </summary>
	public IReadOnlyList<FlowNode> Nodes(string orderId) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); ReadOrder(orderId); return NodesInternal(orderId); } }
	#region Flow Nodes
	/// <summary>
	/// Looks a node up by its definition NodeId, such as "shipping_ready", not by the node instance
	/// id.
	/// </summary>
	FlowNode Node(string orderId, string key) => NodesInternal(orderId).SingleOrDefault(n => n.Definition.NodeId == key) ?? throw new ArgumentException("该业务没有这个节点。");
	/// <summary>
	/// Creates a node instance at revision 1 in NOT_STARTED, an empty task row for its progress
	/// notes, and a creation event. Refresh later decides the real state.
	/// </summary>
	void InsertNode(string orderId, string flowId, int version, NodeDefinition definition, UserInfo actor)
	{
		var node = new FlowNode { Id = Id(), OrderId = orderId, FlowVersion = version, Definition = definition, Status = NodeStatus.NOT_STARTED, Revision = 1 };
		session.Db.Execute("INSERT INTO flow_node_instances VALUES($id,$f,$o,$n,$nv,$v,$s,$j)", ("$id", node.Id), ("$f", flowId), ("$o", orderId), ("$n", definition.NodeId), ("$nv", definition.NodeVersion), ("$v", version), ("$s", node.Status.ToString()), ("$j", Json(node)));
		session.Db.Execute("INSERT INTO tasks(id,node_instance_id,saved_utc) VALUES($id,$n,$t)", ("$id", Id()), ("$n", node.Id), ("$t", Now));
		Event(null, node, "创建流程节点", actor);
	}
	/// <summary>
	/// Each node change is recorded twice: as a row in flow_events holding before and after JSON,
	/// and as an audit entry on the order.
	/// </summary>
	void Event(FlowNode? before, FlowNode after, string action, UserInfo actor)
	{
		session.Db.Execute("INSERT INTO flow_events(order_id,node_instance_id,action,before_json,after_json,created_utc,created_by) VALUES($o,$n,$a,$b,$j,$t,$u)", ("$o", after.OrderId), ("$n", after.Id), ("$a", action), ("$b", before is null ? DBNull.Value : Json(before)), ("$j", Json(after)), ("$t", Now), ("$u", actor.Id));
		session.Audit.Append(actor, action, after.OrderId, before, after);
	}
	/// <summary>
	/// Saves a node only when something differs. Callers pass node with {...}, which keeps the old
	/// Revision, so the JSON comparison sees only real field changes. On a change the revision is
	/// bumped and an event is written. The returned value is the node as stored.
	/// </summary>
	FlowNode SaveNode(FlowNode before, FlowNode after, string action, UserInfo actor)
	{
		if (Json(before) == Json(after)) return before;
		after = after with { Revision = before.Revision + 1 };
		session.Db.Execute("UPDATE flow_node_instances SET node_version=$nv,flow_version=$v,status=$s,data_json=$j WHERE id=$id", ("$nv", after.Definition.NodeVersion), ("$v", after.FlowVersion), ("$s", after.Status.ToString()), ("$j", Json(after)), ("$id", after.Id));
		Event(before, after, action, actor);
		return after;
	}
	#endregion
	/// <summary>
	/// Evaluates a single field condition. A field missing from the order behaves as UNKNOWN with
	/// an empty value. Both equals and not_equals need a CONFIRMED field, so an unconfirmed field
	/// fails both; "not_equals" does not simply mean "anything other than". Unknown operators
	/// evaluate to false.
	/// </summary>
	static bool Matches(BusinessOrder order, FieldCondition condition)
	{
		var field = order.Fields.GetValueOrDefault(condition.Key) ?? new OrderField("", InformationStatus.UNKNOWN);
		return condition.Operator switch
		{
			"confirmed" => field.Status == InformationStatus.CONFIRMED,
			"not_confirmed" => field.Status != InformationStatus.CONFIRMED,
			"equals" => field.Status == InformationStatus.CONFIRMED && field.Value == condition.Value,
			"not_equals" => field.Status == InformationStatus.CONFIRMED && field.Value != condition.Value,
			_ => false
		};
	}
	/// <summary>
	/// An empty condition list returns true, so nodes with no AppliesWhen or EntryConditions always
	/// pass.
	/// </summary>
	static bool All(BusinessOrder order, IEnumerable<FieldCondition> conditions) => conditions.All(c => Matches(order, c));
	/// <summary>
	/// A node is ready when every prerequisite exists among the given nodes as COMPLETE or SKIPPED
	/// and its entry conditions match. A prerequisite id with no node instance makes the node never
	/// ready.
	/// </summary>
	static bool Ready(BusinessOrder order, FlowNode node, IReadOnlyList<FlowNode> nodes) => node.Definition.Prerequisites.All(p => nodes.Any(n => n.Definition.NodeId == p && n.Status is NodeStatus.COMPLETE or NodeStatus.SKIPPED)) && All(order, node.Definition.EntryConditions);
	/// <summary>
	/// Recomputes every open node's status from the order and from other services, and repeats
	/// until nothing changes. It then derives the order's Waiting or Active status. Paused and
	/// terminal orders are skipped entirely, which freezes their nodes and to-dos.
	/// </summary>
	void Refresh(BusinessOrder order, UserInfo actor)
	{
		if (Frozen(order.Status) || order.Status == OrderStatus.Paused) return;
		SyncGuidance(order, actor);
		session.Materials.SyncOrder(order.Id, actor);
		// Each pass can unlock the next layer of nodes: a node skipped in one pass lets its
		// dependants become ready in the next. The bound of node count plus one passes is enough
		// for a chain through every node. The loop exits early once a pass changes nothing.
		for (int pass = 0; pass <= NodesInternal(order.Id).Count; pass++)
		{
			SyncGuidance(order, actor);
			bool changed = false; var nodes = NodesInternal(order.Id);
			// COMPLETE, SKIPPED and WAITING nodes are never re-evaluated here. Leaving them takes
			// explicit actions: Invalidate, ResumeWaiting or an upgrade.
			foreach (var node in nodes.Where(n => n.Status is not NodeStatus.COMPLETE and not NodeStatus.SKIPPED && n.Status != NodeStatus.WAITING))
			{
				FlowNode updated;
				// A node whose AppliesWhen conditions fail is skipped automatically and attributed
				// to the current actor. It stays skipped even if the field later changes, unless
				// Invalidate reopens it.
				if (!All(order, node.Definition.AppliesWhen)) updated = node with { Status = NodeStatus.SKIPPED, SkipReason = "本订单不符合节点适用条件", SkippedBy = actor.Id, SkippedUtc = Now, Reason = "本订单不适用", PendingRecheck = false };
				else if (!Ready(order, node, nodes)) updated = node with { Status = node.PendingRecheck ? NodeStatus.NEEDS_RECHECK : NodeStatus.NOT_STARTED, Reason = node.PendingRecheck ? "上游资料已变化；先完成前置复核，再重新检查本任务。" : "进入条件未满足，请先完成前置任务。" };
				else
				{
					// Service-specific blocks apply only to the nodes named here: fulfillment to
					// goods_ready, and inspection then shipments to shipping_ready. Product spec
					// and guidance blocks apply to any node.
					var contentReason = node.Definition.NodeId == "goods_ready" ? session.Fulfillment.FlowBlock(order.Id) : null;
					var transportReason = node.Definition.NodeId == "shipping_ready" ? (session.Inspection.ShippingBlock(order.Id) ?? session.Shipments.FlowBlock(order.Id)) : null;
					var specReason = session.ProductSpecs.Blocks(order.Id, ProductSpecService.StageForNode(node.Definition.NodeId));
					var guideReason = GuidanceBlock(order, node.Definition.NodeId);
					// Block reasons are checked in a fixed order, and the first one that applies
					// becomes the node's Reason. With no block, an IN_PROGRESS node stays in
					// progress, a node pending recheck becomes NEEDS_RECHECK, and otherwise the
					// node becomes AVAILABLE.
					updated = contentReason is not null ? node with { Status = NodeStatus.BLOCKED, Reason = contentReason }
						: transportReason is not null ? node with { Status = NodeStatus.BLOCKED, Reason = transportReason }
						: specReason.Length > 0 ? node with { Status = NodeStatus.BLOCKED, Reason = string.Join("；", specReason) }
						: guideReason is { Length: > 0 } ? node with { Status = NodeStatus.BLOCKED, Reason = guideReason }
						: node.Definition.BlockingConditions.Length > 0 && All(order, node.Definition.BlockingConditions) ? node with { Status = NodeStatus.BLOCKED, Reason = node.Definition.BlockingMessage }
						: node with { Status = node.Status == NodeStatus.IN_PROGRESS ? NodeStatus.IN_PROGRESS : node.PendingRecheck ? NodeStatus.NEEDS_RECHECK : NodeStatus.AVAILABLE, Reason = node.PendingRecheck ? "上游资料已变化，需要重新检查。" : "" };
				}
				// The changed flag is only set when a node was actually saved, which is what lets
				// the loop stop.
				if (Json(node) != Json(updated)) { SaveNode(node, updated, "更新任务可执行状态", actor); changed = true; }
			}
			if (!changed) break;
		}
		SyncGuidance(order, actor);
		// Nested syncs and services may have persisted a newer order revision, so the order is
		// re-read before its status is derived.
		order = ReadOrder(order.Id); var current = NodesInternal(order.Id);
		var ready = current.Any(n => n.Status is NodeStatus.AVAILABLE or NodeStatus.IN_PROGRESS or NodeStatus.BLOCKED or NodeStatus.NEEDS_RECHECK && Ready(order, n, current));
		// The order becomes Waiting when a node waits and nothing else is actionable. A Waiting
		// order with actionable work returns to Active, and other statuses stay put. Example: one
		// WAITING node while the rest are NOT_STARTED gives Waiting.
		var desired = current.Any(n => n.Status == NodeStatus.WAITING) && !ready ? OrderStatus.Waiting : order.Status == OrderStatus.Waiting ? OrderStatus.Active : order.Status;
		if (desired != order.Status) { var updated = order with { Status = desired, UpdatedUtc = Now, Revision = order.Revision + 1 }; PersistOrder(updated, actor, true); session.Audit.Append(actor, "自动更新业务等待状态", order.Id, order.Status, desired); }
	}
	/// <summary>
	/// Marks nodes for recheck after data changes. It starts from nodes whose definition refers to
	/// any changed key, adds explicit seed node ids, and then spreads to every node that has an
	/// affected node as a prerequisite. Only nodes already started, done, waiting or flagged are
	/// reopened; untouched nodes are left for Refresh.
	/// </summary>
	void Invalidate(BusinessOrder order, string[] changed, UserInfo actor, IEnumerable<string>? seeds = null)
	{
		var nodes = NodesInternal(order.Id);
		var affected = nodes.Where(n => n.Definition.RecheckDependencies.Concat(n.Definition.AppliesWhen.Select(c => c.Key)).Concat(n.Definition.EntryConditions.Select(c => c.Key)).Concat(n.Definition.SkipConditions.Select(c => c.Key)).Concat(n.Definition.BlockingConditions.Select(c => c.Key)).Concat(n.Definition.CompletionConditions.Select(c => c.Key)).Concat(n.Definition.RequiredData).Intersect(changed).Any()).Select(n => n.Definition.NodeId).ToHashSet();
		if (seeds is not null) affected.UnionWith(seeds);
		bool progress;
		// Repeats until no new node is added, which yields the full downstream set. Example: A
		// reads Country, B needs A and C needs B. A Country change adds A, then B in the first
		// sweep, C in the same or the next one, and a final sweep adds nothing.
		do { progress = false; foreach (var node in nodes) if (node.Definition.Prerequisites.Any(affected.Contains) && affected.Add(node.Definition.NodeId)) progress = true; } while (progress);
		foreach (var node in nodes.Where(n => affected.Contains(n.Definition.NodeId)))
		{
			// NOT_STARTED, AVAILABLE and BLOCKED nodes without a pending recheck have nothing to
			// redo, so they are left alone.
			if (node.Status is NodeStatus.IN_PROGRESS or NodeStatus.WAITING or NodeStatus.COMPLETE or NodeStatus.SKIPPED or NodeStatus.NEEDS_RECHECK || node.PendingRecheck)
			{
				// A WAITING node keeps waiting but carries PendingRecheck, so it shows
				// NEEDS_RECHECK after the wait ends. ChangedKeys accumulates across invalidations
				// until Complete clears it.
				var updated = node with { Status = node.Status == NodeStatus.WAITING ? NodeStatus.WAITING : NodeStatus.NEEDS_RECHECK, PendingRecheck = true, CompletedUtc = null, Reason = "上游数据变化，需要重新检查", ChangedKeys = node.ChangedKeys.Union(changed).ToArray() };
				SaveNode(node, updated, "上游变化触发重新检查", actor);
			}
		}
	}
	#region Flow Guidance
	/// <summary>
	/// Picks the single most useful next task among nodes that are actionable and ready. Blocked
	/// nodes come first, then pending rechecks, critical nodes and higher priority, with NodeId
	/// compared ordinally as the final tie-breaker.
	/// </summary>
	public TaskRecommendation Recommend(string id)
	{
		lock (session.Gate)
		{
			session.Auth.Require(Permission.ReadEnterprise);
			var order = ReadOrder(id);
			// Paused and terminal orders get no candidate, just a message.
			if (Frozen(order.Status) || order.Status == OrderStatus.Paused) return new TaskRecommendation(null, "业务已暂停或结束，暂时无需操作。");
			var nodes = NodesInternal(id);
			var candidate = nodes.Where(n => n.Status is NodeStatus.AVAILABLE or NodeStatus.IN_PROGRESS or NodeStatus.BLOCKED or NodeStatus.NEEDS_RECHECK && Ready(order, n, nodes))
				.OrderByDescending(n => n.Status == NodeStatus.BLOCKED).ThenByDescending(n => n.PendingRecheck).ThenByDescending(n => n.Definition.Critical).ThenByDescending(n => n.Definition.Priority).ThenBy(n => n.Definition.NodeId, StringComparer.Ordinal)
				.FirstOrDefault();
			// For a blocked candidate the message is its block reason, so the user sees what to
			// resolve. Otherwise it is the node name.
			return candidate is null ? new TaskRecommendation(null, NodesInternal(id).Any(n => n.Status == NodeStatus.WAITING) ? "正在等待——暂时无需操作" : "当前没有可执行任务，可查看阶段进度。") : new TaskRecommendation(candidate, candidate.Status == NodeStatus.BLOCKED ? candidate.Reason : candidate.Definition.Name);
		}
	}
	(BusinessOrder order, FlowNode node, UserInfo actor) CheckOperation(string id, string key, int revision, bool allowBlocked = false)
	{
		// Shared precondition chain for node actions. It requires EditOrders and an editable
		// order, then the product spec stage check, the matching node revision, no guidance block,
		// readiness and applicability, and an actionable status. allowBlocked, used by Wait, skips
		// the spec and guidance checks and also admits BLOCKED nodes.
		var actor = Actor();
		var order = ReadOrder(id);
		Editable(order);
		var node = Node(id, key);
		// This check runs before the revision comparison, so a spec problem is reported even when
		// the caller's revision is stale.
		if (!allowBlocked) session.ProductSpecs.EnsureReady(id, ProductSpecService.StageForNode(key));
		if (node.Revision != revision) throw new InvalidOperationException("任务状态已变化，请刷新后操作。");
		string guideReason = GuidanceBlock(order, key);
		if (!allowBlocked && guideReason.Length > 0) throw new InvalidOperationException(guideReason);
		if (!Ready(order, node, NodesInternal(id)) || !All(order, node.Definition.AppliesWhen)) throw new InvalidOperationException("进入条件尚未满足，不能操作此阶段。");
		// When the node is BLOCKED and blocked nodes are not allowed, the node's own block reason
		// is thrown, so the caller sees why.
		if (node.Status is not (NodeStatus.AVAILABLE or NodeStatus.IN_PROGRESS or NodeStatus.NEEDS_RECHECK) && !(allowBlocked && node.Status == NodeStatus.BLOCKED)) throw new InvalidOperationException(node.Status == NodeStatus.BLOCKED ? node.Reason : "当前任务状态不允许此操作。");
		return (order, node, actor);
	}
	/// <summary>
	/// Starting the first task of a Draft order also moves the order to Active, with its own audit
	/// entry.
	/// </summary>
	public FlowNode Start(string id, string key, int revision)
	{
		lock (session.Gate)
		{
			var (order, node, actor) = CheckOperation(id, key, revision);
			return session.Db.Write(() =>
			{
				if (order.Status == OrderStatus.Draft) { PersistOrder(order with { Status = OrderStatus.Active, Revision = order.Revision + 1, UpdatedUtc = Now }, actor, true); session.Audit.Append(actor, "开始处理业务", id, OrderStatus.Draft, OrderStatus.Active); }
				var started = SaveNode(node, node with { Status = NodeStatus.IN_PROGRESS }, "开始任务", actor);
				Remember(id);
				return started;
			});
		}
	}
	/// <summary>
	/// Completes a node once completion checks pass. Calling it again on a completed node returns
	/// that node without a revision check, so repeated clicks are harmless. Completion clears
	/// recheck state and changed keys, and then Refresh lets dependants become ready.
	/// </summary>
	public FlowNode Complete(string id, string key, int revision)
	{
		lock (session.Gate)
		{
			var actor = Actor();
			var current = Node(id, key);
			if (current.Status == NodeStatus.COMPLETE) return current;
			// The readiness service is consulted before CheckOperation. Its failure is reported
			// even when the revision is stale.
			session.Readiness.RequireReady(id, key);
			var (order, node, _) = CheckOperation(id, key, revision);
			// Completion re-runs the same shipping and goods checks that Refresh uses for
			// blocking. goods_ready uses CompletionReason rather than FlowBlock here.
			if (key == "shipping_ready") { var block = session.Inspection.ShippingBlock(id) ?? session.Shipments.FlowBlock(id); if (block is not null) throw new InvalidOperationException(block); }
			if (key == "goods_ready") { var block = session.Fulfillment.CompletionReason(id); if (block is not null) throw new InvalidOperationException(block); }
			// Every RequiredData key must be CONFIRMED on the order, a missing key counts as not
			// confirmed, and CompletionConditions must all match.
			if (node.Definition.RequiredData.Any(k => order.Fields.GetValueOrDefault(k)?.Status != InformationStatus.CONFIRMED) || !All(order, node.Definition.CompletionConditions))
				throw new InvalidOperationException("所需资料尚未确认；可以记录未知或等待，不需要把未知当成错误。");
			return session.Db.Write(() => {
				var now = Now;
				var done = SaveNode(node, node with { Status = NodeStatus.COMPLETE, PendingRecheck = false, CompletedUtc = now, FirstCompletedUtc = node.FirstCompletedUtc ?? now, Reason = "", ChangedKeys = [] }, node.FirstCompletedUtc is null ? "完成任务" : "重新检查后完成任务", actor);  // CompletedUtc 是当前有效性；FirstCompletedUtc 保留首次完成历史。
				Refresh(order, actor);
				return done;
			});
		}
	}
	/// <summary>
	/// Manual skip. The definition must allow it, admin-only skips need the Admin role, a reason of
	/// at most 2000 characters is required, and SkipConditions must match. The trimmed reason is
	/// stored.
	/// </summary>
	public FlowNode Skip(string id, string key, int revision, string reason)
	{
		lock (session.Gate)
		{
			var (order, node, actor) = CheckOperation(id, key, revision);
			if (!node.Definition.AllowSkip || (node.Definition.AdminSkipOnly && actor.Role != UserRole.Admin)) throw new UnauthorizedAccessException("此任务不允许当前用户跳过。");
			if (string.IsNullOrWhiteSpace(reason) || reason.Length > 2000 || !All(order, node.Definition.SkipConditions)) throw new ArgumentException("请填写不适用原因，并满足跳过条件。");
			return session.Db.Write(() => { var updated = SaveNode(node, node with { Status = NodeStatus.SKIPPED, PendingRecheck = false, SkipReason = reason.Trim(), SkippedBy = actor.Id, SkippedUtc = Now, Reason = "本订单不适用" }, "跳过不适用任务", actor); Refresh(order, actor); return updated; });
		}
	}
	/// <summary>
	/// Records that a node is waiting on someone. It inserts an open waiting row, creates a linked
	/// to-do keyed "wait:&lt;wait id&gt;", and sets the node to WAITING. Blocked nodes may wait
	/// too, via allowBlocked.
	/// </summary>
	public void Wait(string id, string key, int revision, WaitingKind kind, string reason, DateOnly? followUp = null, string? responsibility = null)
	{
		lock (session.Gate)
		{
			var (order, node, actor) = CheckOperation(id, key, revision, true);
			if (!Enum.IsDefined(kind) || string.IsNullOrWhiteSpace(reason) || reason.Length > 2000) throw new ArgumentException("请填写等待对象及原因。");
			session.Db.Write(() =>
			{
				session.Db.Execute("INSERT INTO waiting VALUES($id,$o,$n,$k,$r,$t,NULL,$u)", ("$id", Id()), ("$o", id), ("$n", node.Id), ("$k", kind.ToString()), ("$r", reason.Trim()), ("$t", Now), ("$u", actor.Id));
				// Reads back the open wait just inserted for this node. Last is used because
				// started_utc ordering puts the newest wait at the end.
				var wait = WaitsInternal(id).Last(w => w.NodeId == node.Id && w.EndedUtc is null);
				// An explicit responsibility overrides the kind mapping. Either way it must be an
				// id in the order's guidance pack; this check runs after the waiting row insert
				// inside the same Write block.
				var who = responsibility ?? kind switch { WaitingKind.Customer => "customer", WaitingKind.Supplier => "supplier", WaitingKind.Internal => "internal", WaitingKind.Official => "official", _ => "other" };
				if (!Guidance(id).Responsibilities.Any(r => r.Id == who)) throw new ArgumentException("等待对象无效。");
				SaveTodo(null, new GuidedTodo { Id = Id(), OrderId = id, NodeId = key, SourceKey = "wait:" + wait.Id, WaitingId = wait.Id, ContentVersion = GuideVersion(id), Title = reason.Trim(), Description = reason.Trim(), ResponsibilityId = who, OwnerId = actor.Id, CreatedUtc = Now, WaitingSinceUtc = Now, Status = TodoStatus.Waiting, FollowUpDate = followUp }, actor, "创建等待");
				SaveNode(node, node with { Status = NodeStatus.WAITING, Reason = reason.Trim() }, "开始等待", actor);
				Refresh(order, actor);
				return 0;
			});
		}
	}
	List<WaitingRecord> WaitsInternal(string id) => session.Db.Query("SELECT id,order_id,node_instance_id,kind,reason,started_utc,ended_utc FROM waiting WHERE order_id=$id ORDER BY started_utc", r => new WaitingRecord(r.GetString(0), r.GetString(1), r.GetString(2), Enum.Parse<WaitingKind>(r.GetString(3)), r.GetString(4), r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6)), ("$id", id));
	public IReadOnlyList<WaitingRecord> Waiting(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return WaitsInternal(id); } }
	/// <summary>
	/// Ends a node's wait. It closes every open waiting row of the node, returns the node to
	/// NOT_STARTED, and lets Refresh recompute it. A PendingRecheck flag set during the wait then
	/// turns into NEEDS_RECHECK.
	/// </summary>
	public void ResumeWaiting(string id, string key, int revision)
	{
		lock (session.Gate)
		{
			var actor = Actor();
			var order = ReadOrder(id);
			Editable(order);
			var node = Node(id, key);
			// The node revision and a WAITING status are both required, so a stale or already
			// resumed wait is rejected.
			if (node.Revision != revision || node.Status != NodeStatus.WAITING) throw new InvalidOperationException("等待事项已变化，请刷新。");
			session.Db.Write(() =>
			{
				session.Db.Execute("UPDATE waiting SET ended_utc=$t WHERE node_instance_id=$id AND ended_utc IS NULL", ("$t", Now), ("$id", node.Id));
				SaveNode(node, node with { Status = NodeStatus.NOT_STARTED, Reason = "" }, "结束等待", actor);
				Refresh(order, actor);
				return 0;
			});
		}
	}
	#endregion
	#region Flow Tasks
	/// <summary>
	/// Returns the free-text progress note of a node and its own revision, which is separate from
	/// the node revision.
	/// </summary>
	public TaskDraft ReadTask(string id, string key)
	{
		lock (session.Gate)
		{
			session.Auth.Require(Permission.ReadEnterprise);
			var node = Node(id, key);
			return session.Db.Query("SELECT draft,revision FROM tasks WHERE node_instance_id=$id", r => new TaskDraft(r.GetString(0), r.GetInt32(1)), ("$id", node.Id)).Single();
		}
	}
	/// <summary>
	/// Autosaves a progress note on an IN_PROGRESS node, using the task row's revision for
	/// optimistic concurrency. The returned revision is the caller's plus one.
	/// </summary>
	public TaskDraft SaveTask(string id, string key, int revision, string text)
	{
		lock (session.Gate)
		{
			var actor = Actor();
			Editable(ReadOrder(id));
			var node = Node(id, key);
			if (node.Status != NodeStatus.IN_PROGRESS) throw new InvalidOperationException("请先开始当前任务再记录进度。");
			if (text.Length > 8000) throw new ArgumentException("任务记录最多8000字。");
			return session.Db.Write(() =>
			{
				// The UPDATE matches only when the stored revision equals the caller's. Zero
				// affected rows means another window saved first, and an exception is thrown.
				if (session.Db.Execute("UPDATE tasks SET draft=$d,revision=revision+1,saved_utc=$t WHERE node_instance_id=$id AND revision=$r", ("$d", text), ("$t", Now), ("$id", node.Id), ("$r", revision)) != 1) throw new InvalidOperationException("任务记录已在其他窗口改变，请重新打开。");
				Remember(id);
				session.Audit.Append(actor, "自动保存任务进度", id, null, new { Node = key, Draft = text });
				return new TaskDraft(text, revision + 1);
			});
		}
	}
	/// <summary>
	/// Returns the 12 most recent audit entries for the id, newest first by rowid. Each is
	/// formatted as local time followed by two spaces and the action.
	/// </summary>
	public IReadOnlyList<string> Recent(string id)
	{
		lock (session.Gate)
		{
			session.Auth.Require(Permission.ReadEnterprise);
			return session.Db.Query("SELECT occurred_utc,action FROM audit_events WHERE target_id=$id ORDER BY rowid DESC LIMIT 12", r => { var time = DateTime.Parse(r.GetString(0)); return time.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "  " + r.GetString(1); }, ("$id", id));
		}
	}
	#endregion
	#region Flow Upgrade
	/// <summary>
	/// Moves an order's flow instance to a newer definition version. Nodes may be added but not
	/// removed, and a changed node definition must raise its NodeVersion. Changed nodes are
	/// reopened for recheck. Returns false for terminal orders or when already on that version.
	/// </summary>
	public bool UpgradeFlow(string id, int version)
	{
		lock (session.Gate)
		{
			var actor = session.Auth.Require(Permission.ManageUsers);
			var order = ReadOrder(id);
			var current = Flow(id);
			if (Frozen(order.Status) || version == current.FlowVersion) return false;
			if (version < current.FlowVersion) throw new InvalidOperationException("流程实例不可降级。");
			var definition = Definition(version);
			var oldNodes = NodesInternal(id);
			// All upgrade rules are checked before writing. Example: an old node "pack" at
			// NodeVersion 2 whose new definition differs but still says 2 aborts the whole
			// upgrade.
			foreach (var old in oldNodes) { var replacement = definition.Nodes.SingleOrDefault(n => n.NodeId == old.Definition.NodeId) ?? throw new InvalidOperationException("增量升级不可删除旧节点。"); if (Json(replacement) != Json(old.Definition) && replacement.NodeVersion <= old.Definition.NodeVersion) throw new InvalidOperationException("修改节点定义必须提升节点版本。"); }
			return session.Db.Write(() =>
			{
				foreach (var definitionNode in definition.Nodes)
				{
					var old = oldNodes.SingleOrDefault(n => n.Definition.NodeId == definitionNode.NodeId);
					if (old is null) InsertNode(id, current.Id, version, definitionNode, actor);
					else if (Json(old.Definition) != Json(definitionNode))
					{
						// Nodes that had progressed, or were already flagged, go to NEEDS_RECHECK
						// with PendingRecheck. Untouched nodes restart at NOT_STARTED, and waiting
						// nodes keep WAITING.
						var reopen = old.Status is NodeStatus.IN_PROGRESS or NodeStatus.COMPLETE or NodeStatus.SKIPPED || old.PendingRecheck;
						SaveNode(old, old with { Definition = definitionNode, FlowVersion = version, Status = old.Status == NodeStatus.WAITING ? NodeStatus.WAITING : reopen ? NodeStatus.NEEDS_RECHECK : NodeStatus.NOT_STARTED, PendingRecheck = reopen, CompletedUtc = null, ChangedKeys = old.ChangedKeys.Append("FlowVersion").Distinct().ToArray(), Reason = "流程定义已更新，请重新检查" }, "流程升级重新检查", actor);
					}
				}
				session.Db.Execute("UPDATE flow_instances SET flow_version=$v WHERE id=$id", ("$v", version), ("$id", current.Id));
				// Changed nodes are passed as seeds, so their downstream nodes are reopened too,
				// even when no field key changed.
				Invalidate(order, ["FlowVersion"], actor, oldNodes.Where(n => Json(n.Definition) != Json(definition.Nodes.Single(d => d.NodeId == n.Definition.NodeId))).Select(n => n.Definition.NodeId));
				Refresh(order, actor);
				// AddedNodes is computed as the difference in node counts. This is accurate
				// because removing nodes was rejected above.
				session.Audit.Append(actor, "增量升级业务流程", id, current.FlowVersion, new { Version = version, AddedNodes = definition.Nodes.Length - oldNodes.Count });
				return true;
			});
		}
	}
	#endregion
	/// <summary>
	/// RememberOrder requires EditOrders, while Remember itself requires only ReadEnterprise.
	/// </summary>
	public void RememberOrder(string id) { lock (session.Gate) { Actor(); ReadOrder(id); Remember(id); } }
	/// <summary>
	/// Stores, per user, the id of the last order touched under the key "order:last:&lt;user
	/// id&gt;", overwriting the previous value.
	/// </summary>
	void Remember(string id) { var user = session.Auth.Require(Permission.ReadEnterprise); session.Db.Execute("INSERT INTO workspace_state VALUES($k,$v,$t) ON CONFLICT(key) DO UPDATE SET value=excluded.value,saved_utc=excluded.saved_utc", ("$k", "order:last:" + user.Id), ("$v", id), ("$t", Now)); }
	/// <summary>
	/// Returns null when nothing is remembered or the remembered order no longer exists.
	/// </summary>
	public string? LastOrder { get { lock (session.Gate) { var user = session.Auth.Require(Permission.ReadEnterprise); var id = session.ReadState("order:last:" + user.Id); return id is not null && Convert.ToInt64(session.Db.Scalar("SELECT COUNT(*) FROM orders WHERE id=$id", ("$id", id))) == 1 ? id : null; } } }
	#region Order Fulfillment & Guidance
	/// <summary>
	/// Called after fulfillment data changes. It optionally reopens goods_ready and shipping_ready,
	/// re-syncs cargo checks when inspections exist, and refreshes. It then keeps one
	/// "fulfillment:attention" to-do open while notices or a block exist, and completes that to-do
	/// once both clear. No to-do is created when nothing needs attention.
	/// </summary>
	internal void SyncFulfillment(string orderId, string reason, bool recheck, UserInfo actor)
	{
		var order = ReadOrder(orderId);
		if (recheck) Invalidate(order, ["Fulfillment"], actor, ["goods_ready", "shipping_ready"]);
		if (session.Inspection.Inspections(orderId).Length > 0) SyncCargo(orderId, reason, false, actor);
		Refresh(order, actor);
		var source = "fulfillment:attention"; var existing = TodosInternal(orderId).FirstOrDefault(t => t.SourceKey == source);
		var notices = session.Fulfillment.Notices(orderId);
		var reasons = session.Fulfillment.FlowBlock(orderId);
		var active = notices.Length > 0 || reasons is not null;
		// The description joins each notice and the block reason with newlines, with empty entries
		// removed.
		if (active || existing is not null) SaveTodo(existing, (existing ?? new GuidedTodo { Id = Id(), OrderId = orderId, NodeId = "goods_ready", SourceKey = source, OwnerId = actor.Id, CreatedUtc = Now }) with { Title = "检查样品、收付款及备货安排", Description = string.Join("\n", notices.Append(reasons ?? "").Where(s => s.Length > 0)), Status = active ? TodoStatus.Now : TodoStatus.Complete, Reason = reason, Priority = 100 }, actor, "同步履约提醒");
	}
	/// <summary>
	/// Keeps one to-do per sample, keyed "sample:&lt;sample id&gt;". Ending a wait for which no
	/// to-do was ever created is a no-op.
	/// </summary>
	internal void SampleWaiting(string orderId, string sampleId, bool waiting, string reason, UserInfo actor)
	{
		var source = "sample:" + sampleId; var existing = TodosInternal(orderId).FirstOrDefault(t => t.SourceKey == source);
		if (!waiting && existing is null) return;
		SaveTodo(existing, (existing ?? new GuidedTodo { Id = Id(), OrderId = orderId, NodeId = "contact", SourceKey = source, OwnerId = actor.Id, CreatedUtc = Now, ResponsibilityId = "customer" }) with { Title = "等待客户确认样品", Description = reason, Status = waiting ? TodoStatus.Waiting : TodoStatus.Complete, WaitingSinceUtc = waiting ? Now : existing?.WaitingSinceUtc, InformationStatus = waiting ? InformationStatus.CUSTOMER_PENDING : InformationStatus.CONFIRMED, CompletedUtc = waiting ? null : Now }, actor, waiting ? "创建样品等待客户事项" : "结束样品等待事项");
	}
	/// <summary>
	/// Loads the built-in guidance pack from an embedded resource, mirroring DefaultDefinition.
	/// </summary>
	public static GuidancePack DefaultGuidance()
	{
		using var stream = typeof(OrderService).Assembly.GetManifestResourceStream("TradeAssistant.Core.Guidance.guidance-v1.json") ?? throw new InvalidDataException("缺少指导内容。");
		using var streamReader = new StreamReader(stream); return Decode<GuidancePack>(streamReader.ReadToEnd());
	}
	/// <summary>
	/// Installs the default pack and pins every order without a guidance row to content version 1.
	/// INSERT OR IGNORE leaves orders already pinned to another version unchanged.
	/// </summary>
	internal void InitializeGuidance() { lock (session.Gate) session.Db.Write(() => { InstallGuidance(DefaultGuidance()); session.Db.Execute("INSERT OR IGNORE INTO order_guidance SELECT id,1 FROM orders"); return 0; }); }
	/// <summary>
	/// Validates a guidance pack before storing it. Sizes are bounded, ids must be unique within
	/// guides, rules, terms and responsibilities, every content item must record its source and
	/// reliability, and guides and rules must reference known responsibilities and terms. Storage
	/// follows the same immutable, hash-checked versioning as flow definitions.
	/// </summary>
	void InstallGuidance(GuidancePack pack)
	{
		if (pack.Version < 1 || pack.Guides.Length > 200 || pack.Rules.Length > 200 || pack.Responsibilities.Length == 0) throw new ArgumentException("指导内容规模或版本无效。");
		if (pack.Guides.Select(x => x.NodeId).Distinct().Count() != pack.Guides.Length || pack.Rules.Select(x => x.Id).Distinct().Count() != pack.Rules.Length || pack.Terms.Select(x => x.Id).Distinct().Count() != pack.Terms.Length || pack.Responsibilities.Select(x => x.Id).Distinct().Count() != pack.Responsibilities.Length) throw new ArgumentException("指导内容标识不可重复。");
		void Source(ContentSource source) { if (source.ContentVersion < 1 || string.IsNullOrWhiteSpace(source.SourceType) || string.IsNullOrWhiteSpace(source.ReliabilityLevel)) throw new ArgumentException("请记录内容版本与可靠性。"); }
		foreach (var guide in pack.Guides)
		{
			Source(guide.Source);
			if (string.IsNullOrWhiteSpace(guide.NodeId) || string.IsNullOrWhiteSpace(guide.Explanation) || !pack.Responsibilities.Any(x => x.Id == guide.ResponsibilityId) || guide.TermIds.Any(id => !pack.Terms.Any(t => t.Id == id))) throw new ArgumentException("指导缺少解释、责任来源或术语。");
		}
		foreach (var term in pack.Terms) { Source(term.Source); if (string.IsNullOrWhiteSpace(term.Chinese) || string.IsNullOrWhiteSpace(term.English) || string.IsNullOrWhiteSpace(term.Abbreviation)) throw new ArgumentException("术语必须中文优先并有英文全称和缩写。"); }
		// Rule triggers use the same four operators as flow conditions, and AdvanceDays is limited
		// to 0–3650.
		foreach (var rule in pack.Rules) { Source(rule.Source); if (rule.Id.Length is < 1 or > 100 || string.IsNullOrWhiteSpace(rule.Title) || string.IsNullOrWhiteSpace(rule.StartNode) || string.IsNullOrWhiteSpace(rule.LatestNode) || string.IsNullOrWhiteSpace(rule.UseNode) || rule.AdvanceDays is < 0 or > 3650 || !pack.Responsibilities.Any(x => x.Id == rule.ResponsibilityId)) throw new ArgumentException("前置事项配置不完整。"); if (rule.Trigger.Any(c => c.Key.Length == 0 || c.Operator is not ("confirmed" or "not_confirmed" or "equals" or "not_equals"))) throw new ArgumentException("前置事项条件无效。"); }
		var json = Json(pack); var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
		if ((string?)session.Db.Scalar("SELECT sha256 FROM guidance_packs WHERE version=$v", ("$v", pack.Version)) is { } current) { if (current != hash) throw new InvalidOperationException("指导版本不可覆盖，请增加版本号。"); return; }
		session.Db.Execute("INSERT INTO guidance_packs VALUES($v,$j,$h,$t)", ("$v", pack.Version), ("$j", json), ("$h", hash), ("$t", Now));
	}
	public void RegisterGuidance(GuidancePack pack) { lock (session.Gate) { var actor = session.Auth.Require(Permission.ManageUsers); session.Db.Write(() => { InstallGuidance(pack); session.Audit.Append(actor, "登记指导规则版本", pack.Version.ToString(), null, pack); return 0; }); } }
	/// <summary>
	/// Pack lookup throws ArgumentException for an unknown version instead of returning null.
	/// </summary>
	GuidancePack Pack(int version) => session.Db.Query("SELECT data_json FROM guidance_packs WHERE version=$v", r => Decode<GuidancePack>(r.GetString(0)), ("$v", version)).SingleOrDefault() ?? throw new ArgumentException("指导版本不存在。");
	/// <summary>
	/// Defaults to version 1 when the order has no guidance row.
	/// </summary>
	int GuideVersion(string id) => Convert.ToInt32(session.Db.Scalar("SELECT content_version FROM order_guidance WHERE order_id=$o", ("$o", id)) ?? 1);
	public GuidancePack Guidance(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); ReadOrder(id); return Pack(GuideVersion(id)); } }
	/// <summary>
	/// Uses the pack's guide for the node when one exists. Otherwise it builds a generic guide from
	/// the node's own name and description, with responsibility "internal".
	/// </summary>
	public NodeGuide Guide(string id, string key) { lock (session.Gate) { var pack = Guidance(id); var node = Node(id, key); return pack.Guides.FirstOrDefault(g => g.NodeId == key) ?? new NodeGuide { NodeId = key, Name = node.Definition.Name, Explanation = node.Definition.Description, Why = "记录本步骤进度。", Prepare = "已有资料", How = "记录已确认内容，未知内容标为待确认。", UnknownHelp = "先向公司内部确认处理方式，不要猜测。", ResponsibilityId = "internal", LatestNode = key, Impact = "影响后续依赖此步骤的任务。", Details = "新增节点的专用指导尚待补充。" }; } }
	List<GuidedTodo> TodosInternal(string id) => session.Db.Query("SELECT data_json FROM guided_todos WHERE order_id=$o ORDER BY rowid", r => Decode<GuidedTodo>(r.GetString(0)), ("$o", id));
	public IReadOnlyList<GuidedTodo> Todos(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); ReadOrder(id); return TodosInternal(id); } }
	GuidedTodo Todo(string id) => session.Db.Query("SELECT data_json FROM guided_todos WHERE id=$i", r => Decode<GuidedTodo>(r.GetString(0)), ("$i", id)).SingleOrDefault() ?? throw new ArgumentException("待办不存在。");
	/// <summary>
	/// Upserts a to-do and audits it. Unchanged JSON returns the stored copy without writing; new
	/// to-dos start at revision 1 and changed ones are bumped by one. On conflict only status and
	/// data_json change, so order_id and source_key keep their first values.
	/// </summary>
	GuidedTodo SaveTodo(GuidedTodo? before, GuidedTodo after, UserInfo actor, string action) { if (before is not null && Json(before) == Json(after)) return before; after = after with { Revision = before is null ? 1 : before.Revision + 1, UpdatedUtc = Now }; session.Db.Execute("INSERT INTO guided_todos VALUES($i,$o,$k,$s,$j) ON CONFLICT(id) DO UPDATE SET status=excluded.status,data_json=excluded.data_json", ("$i", after.Id), ("$o", after.OrderId), ("$k", after.SourceKey), ("$s", after.Status.ToString()), ("$j", Json(after))); session.Audit.Append(actor, action, after.OrderId, before, after); return after; }
	#endregion
	#region Order Guidance Refresh
	/// <summary>
	/// A node counts as reached when it is finished or skipped, or when it is ready to run. A node
	/// id that does not exist is never reached.
	/// </summary>
	static bool Reached(string key, BusinessOrder order, IReadOnlyList<FlowNode> nodes) { var node = nodes.FirstOrDefault(n => n.Definition.NodeId == key); return node is not null && (node.Status is NodeStatus.COMPLETE or NodeStatus.SKIPPED || Ready(order, node, nodes)); }
	/// <summary>
	/// Captures the current value and status of each dependency key. A rule to-do later compares
	/// this snapshot to detect changed inputs.
	/// </summary>
	static Dictionary<string, OrderField> Checked(BusinessOrder order, IEnumerable<string> keys) => keys.Distinct().ToDictionary(k => k, k => order.Fields.GetValueOrDefault(k) ?? new OrderField("", InformationStatus.UNKNOWN));
	/// <summary>
	/// Reconciles to-dos with the order's flow. It creates to-dos for open waits that lack one,
	/// mirrors each node into a "node:" to-do, adds rule to-dos whose trigger matches and whose
	/// start node is reached, and re-evaluates every existing to-do against fields, rules and
	/// waits. Blocking to-dos that newly need a recheck reopen their latest node.
	/// </summary>
	void SyncGuidance(BusinessOrder order, UserInfo actor)
	{
		if (Frozen(order.Status) || order.Status == OrderStatus.Paused) return;
		// The first sync pins the order to the newest guidance pack. Later packs reach the order
		// only through UpgradeGuidance.
		session.Db.Execute("INSERT OR IGNORE INTO order_guidance VALUES($o,(SELECT MAX(version) FROM guidance_packs))", ("$o", order.Id));
		var pack = Pack(GuideVersion(order.Id)); var nodes = NodesInternal(order.Id);
		// Back-fills to-dos for waits recorded without one. The WaitingId link makes this run only
		// once per wait.
		foreach (var wait in WaitsInternal(order.Id).Where(w => w.EndedUtc is null && !TodosInternal(order.Id).Any(t => t.WaitingId == w.Id)))
		{
			var node = nodes.Single(n => n.Id == wait.NodeId);
			string who = wait.Kind switch { WaitingKind.Customer => "customer", WaitingKind.Supplier => "supplier", WaitingKind.Official => "official", WaitingKind.Internal => "internal", _ => "other" };
			SaveTodo(null, new GuidedTodo { Id = Id(), OrderId = order.Id, NodeId = node.Definition.NodeId, SourceKey = "wait:" + wait.Id, WaitingId = wait.Id, ContentVersion = pack.Version, Title = wait.Reason, Description = wait.Reason, ResponsibilityId = who, OwnerId = actor.Id, CreatedUtc = wait.StartedUtc, WaitingSinceUtc = wait.StartedUtc, Status = TodoStatus.Waiting }, actor, "补齐历史等待待办");
		}
		foreach (var node in nodes)
		{
			var old = TodosInternal(order.Id).FirstOrDefault(t => t.SourceKey == "node:" + node.Definition.NodeId);
			// Example: COMPLETE maps to Complete, SKIPPED to Cancelled, WAITING to Waiting and
			// NOT_STARTED to Later; AVAILABLE, IN_PROGRESS, BLOCKED and NEEDS_RECHECK all map to
			// Now.
			var status = node.Status switch { NodeStatus.COMPLETE => TodoStatus.Complete, NodeStatus.SKIPPED => TodoStatus.Cancelled, NodeStatus.WAITING => TodoStatus.Waiting, NodeStatus.NOT_STARTED => TodoStatus.Later, _ => TodoStatus.Now };
			SaveTodo(old, (old ?? new GuidedTodo { Id = Id(), OrderId = order.Id, NodeId = node.Definition.NodeId, SourceKey = "node:" + node.Definition.NodeId, ContentVersion = pack.Version, Title = node.Definition.Name, Description = node.Definition.Description, OwnerId = actor.Id, CreatedUtc = Now, Priority = node.Definition.Priority }) with { Status = status, NeedsRecheck = node.PendingRecheck, Reason = node.Reason, CompletedUtc = node.CompletedUtc }, actor, "同步流程待办");
		}
		foreach (var rule in pack.Rules.Where(r => All(order, r.Trigger) && Reached(r.StartNode, order, nodes)))
		{
			// A rule to-do is created only once per rule, and only when both its latest and use
			// nodes exist in this order's flow.
			if (nodes.Any(n => n.Definition.NodeId == rule.LatestNode) && nodes.Any(n => n.Definition.NodeId == rule.UseNode) && TodosInternal(order.Id).All(t => t.SourceKey != "rule:" + rule.Id))
			{
				SaveTodo(null, new GuidedTodo { Id = Id(), OrderId = order.Id, NodeId = rule.StartNode, SourceKey = "rule:" + rule.Id, ContentVersion = pack.Version, Title = rule.Title, Description = rule.Guidance, ResponsibilityId = rule.ResponsibilityId, OwnerId = actor.Id, CreatedUtc = Now, Status = TodoStatus.Later, LatestNode = rule.LatestNode, UseNode = rule.UseNode, Blocking = rule.Blocking, AdvanceDays = rule.AdvanceDays, RecheckDependencies = rule.RecheckDependencies.Concat(rule.Trigger.Select(c => c.Key)).Distinct().ToArray(), CheckedData = Checked(order, rule.RecheckDependencies.Concat(rule.Trigger.Select(c => c.Key))) }, actor, "创建前置事项");
				// A blocking rule invalidates its latest node with a synthetic key, so work done
				// there is rechecked against the new requirement.
				if (rule.Blocking) Invalidate(order, ["PreparationRule:" + rule.Id], actor, [rule.LatestNode]);
			}
		}
		foreach (var t in TodosInternal(order.Id))
		{
			// A field-backed to-do counts as answered when the order field is CONFIRMED or the
			// matching service reports its scoped unknown as confirmed.
			var updated = t; var hasConfirmedAnswer = t.FieldKey is not null && (order.Fields.GetValueOrDefault(t.FieldKey)?.Status == InformationStatus.CONFIRMED || session.Matching.ScopedUnknownConfirmed(order.Id, t.FieldKey));
			var appliesRule = pack.Rules.FirstOrDefault(r => t.SourceKey == "rule:" + r.Id);
			// The first branch that applies wins. Rule to-dos are cancelled when the trigger stops
			// matching and reopened only if they had been cancelled for that reason. Field to-dos
			// complete or reopen with the field's confirmation. Completed rule to-dos reopen when
			// checked data drifted. Wait-linked to-dos complete once their wait has ended.
			if (appliesRule is not null && !All(order, appliesRule.Trigger) && t.Status is not TodoStatus.Complete and not TodoStatus.Cancelled) updated = t with { Status = TodoStatus.Cancelled, Reason = "适用条件变化，本订单暂不适用" };
			else if (appliesRule is not null && All(order, appliesRule.Trigger) && t.Status == TodoStatus.Cancelled && t.Reason == "适用条件变化，本订单暂不适用") updated = t with { Status = TodoStatus.Later, NeedsRecheck = true, Reason = "适用条件再次满足，请重新检查" };
			else if (t.FieldKey is not null && hasConfirmedAnswer && t.Status is not TodoStatus.Complete and not TodoStatus.Cancelled) updated = t with { Status = TodoStatus.Complete, InformationStatus = InformationStatus.CONFIRMED, CompletedUtc = Now, NeedsRecheck = false, Reason = "信息已确认" };
			else if (t.FieldKey is not null && t.Status == TodoStatus.Complete && !hasConfirmedAnswer) updated = t with { Status = TodoStatus.Now, NeedsRecheck = true, Reason = "信息再次变为待确认" };
			else if (t.SourceKey.StartsWith("rule:") && t.Status == TodoStatus.Complete && Json(t.CheckedData) != Json(Checked(order, t.RecheckDependencies))) updated = t with { Status = TodoStatus.Now, NeedsRecheck = true, Reason = "相关资料变化，请重新检查此前的准备结果" };
			else if (t.WaitingId is not null && t.Status == TodoStatus.Waiting && WaitsInternal(order.Id).Any(w => w.Id == t.WaitingId && w.EndedUtc is not null)) updated = t with { Status = TodoStatus.Complete, CompletedUtc = Now, Reason = "已回复，返回原任务继续" };
			SaveTodo(t, updated, actor, updated.NeedsRecheck ? "待办重新检查" : (t.Status == TodoStatus.Waiting && updated.Status == TodoStatus.Complete) ? "结束等待" : "同步待办确认状态");
			// Only the transition into NeedsRecheck invalidates, so a to-do that stays flagged
			// does not reopen its node on every sync.
			if (updated.NeedsRecheck && !t.NeedsRecheck && updated.Blocking) Invalidate(order, ["GuidedTodo:" + updated.Id], actor, [updated.LatestNode]);
		}
	}
	/// <summary>
	/// Returns the first open blocking to-do whose latest node is this key, formatted as a message.
	/// An empty string means no block, which callers test with Length.
	/// </summary>
	string GuidanceBlock(BusinessOrder order, string key)
	{
		var blocker = TodosInternal(order.Id).FirstOrDefault(t => t.Blocking && t.LatestNode == key && t.Status is not TodoStatus.Complete and not TodoStatus.Cancelled);
		return blocker is null ? "" : "请先完成待确认 / 前置事项：" + blocker.Title + "。打开待办，确认资料后再继续。";
	}
	/// <summary>
	/// Lets the UI trigger a full recompute of node states and to-dos inside one Write block.
	/// </summary>
	public void RefreshGuidance(string id) { lock (session.Gate) { var actor = Actor(); var order = ReadOrder(id); session.Db.Write(() => { Refresh(order, actor); return 0; }); } }
	#endregion
	#region Todo Categorization & Management
	/// <summary>
	/// Sorts a to-do into one of four display buckets: ended/paused, waiting, problem, or now
	/// versus later. It re-reads the stored to-do rather than trusting the passed one. A problem is
	/// a blocking to-do whose latest node is reached, or one past its deadline. Example: a deadline
	/// 5 days away with AdvanceDays 7 gives 5 ≤ 7, so it falls into "now".
	/// </summary>
	public string TodoCategory(GuidedTodo todo, DateOnly? today = null) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); var order = ReadOrder(todo.OrderId); todo = Todo(todo.Id); if (Frozen(order.Status) || order.Status == OrderStatus.Paused || todo.Status is TodoStatus.Complete or TodoStatus.Cancelled) return "已结束 / 暂停"; if (todo.Status == TodoStatus.Waiting) return "正在等待"; var now = today ?? DateOnly.FromDateTime(DateTime.Today); bool reached = todo.LatestNode.Length > 0 && Reached(todo.LatestNode, order, NodesInternal(order.Id)); if (reached && todo.Blocking || todo.Deadline is { } due && due < now) return "有问题"; return (todo.Status == TodoStatus.Now || todo.NeedsRecheck || reached || todo.SuggestedDate is { } s && s <= now || todo.Deadline is { } d && d.DayNumber - now.DayNumber <= todo.AdvanceDays) ? "现在需要处理" : "以后需要提前准备"; } }
	/// <summary>
	/// Creates a manual to-do with a unique "manual:" source key. The node must exist, and the
	/// responsibility must be one listed in the order's guidance pack.
	/// </summary>
	public GuidedTodo CreateTodo(string orderId, string nodeId, string title, string description, string responsibility = "internal") { lock (session.Gate) { var actor = Actor(); Editable(ReadOrder(orderId)); Node(orderId, nodeId); if (string.IsNullOrWhiteSpace(title) || title.Length > 300 || description.Length > 8000 || !Guidance(orderId).Responsibilities.Any(r => r.Id == responsibility)) throw new ArgumentException("请填写标题并选择确认对象。"); return session.Db.Write(() => SaveTodo(null, new GuidedTodo { Id = Id(), OrderId = orderId, NodeId = nodeId, SourceKey = "manual:" + Id(), Title = title.Trim(), Description = description, ResponsibilityId = responsibility, OwnerId = actor.Id, CreatedUtc = Now, ContentVersion = GuideVersion(orderId) }, actor, "创建待办")); } }
	/// <summary>
	/// Marks a field as not yet known. It sets the field's information status on the order,
	/// invalidates nodes reading it, and creates an "unknown:&lt;field&gt;" to-do that is Now,
	/// Later or Waiting depending on the status. Fields already confirmed are refused so the
	/// marking cannot overwrite them.
	/// </summary>
	public GuidedTodo MarkUnknown(string orderId, string nodeId, string field, string title, InformationStatus information, string responsibility, string latestNode, bool blocking = false, bool defer = false) { lock (session.Gate) { var actor = Actor(); var order = ReadOrder(orderId); Editable(order); Node(orderId, nodeId); Node(orderId, latestNode); if (!Enum.IsDefined(information) || information == InformationStatus.CONFIRMED || field.Length is < 1 or > 100 || string.IsNullOrWhiteSpace(title) || title.Length > 300 || !Guidance(orderId).Responsibilities.Any(r => r.Id == responsibility)) throw new ArgumentException("请选择需要确认的资料和对象。"); if (order.Fields.GetValueOrDefault(field)?.Status == InformationStatus.CONFIRMED) throw new InvalidOperationException("这项资料已确认。如有变化，请先编辑原资料，避免覆盖已确认内容。"); return session.Db.Write(() => { var existing = TodosInternal(orderId).FirstOrDefault(t => t.SourceKey == "unknown:" + field); // 同一资料只更新当前待办，避免出现同一个问题的多条记录。
					// When an open to-do already exists for the field, it is returned unchanged,
					// and the order field is not touched either.
					if (existing is not null && existing.Status is not TodoStatus.Complete and not TodoStatus.Cancelled) return existing;
					// The field keeps its existing value and only its status changes. Example: a
					// field "Payment" holding "T/T" and marked CUSTOMER_PENDING keeps "T/T".
					var fields = new Dictionary<string, OrderField>(order.Fields) { [field] = new(order.Fields.GetValueOrDefault(field)?.Value ?? "", information) }; var changedOrder = order with { Fields = fields, Revision = order.Revision + 1, UpdatedUtc = Now }; PersistOrder(changedOrder, actor, true); Invalidate(changedOrder, [field], actor);
					// A closed previous to-do for the field is reused under the same id and
					// creation time, so the field's history stays on one record.
					var next = new GuidedTodo { Id = existing?.Id ?? Id(), OrderId = orderId, NodeId = nodeId, SourceKey = "unknown:" + field, ContentVersion = GuideVersion(orderId), Title = title, Description = Guide(orderId, nodeId).UnknownHelp, ResponsibilityId = responsibility, OwnerId = actor.Id, CreatedUtc = existing?.CreatedUtc ?? Now, WaitingSinceUtc = information == InformationStatus.UNKNOWN ? null : Now, Status = information == InformationStatus.UNKNOWN ? (defer ? TodoStatus.Later : TodoStatus.Now) : TodoStatus.Waiting, InformationStatus = information, FieldKey = field, LatestNode = latestNode, Blocking = blocking };
					// A blocking mark reopens latestNode, so work completed there must be
					// rechecked once the answer arrives.
					var saved = SaveTodo(existing, next, actor, "标记不知道"); if (saved.Status == TodoStatus.Waiting) session.Audit.Append(actor, "创建等待", orderId, null, saved); if (blocking) Invalidate(changedOrder, ["Unknown:" + field], actor, [latestNode]); Refresh(changedOrder, actor); return saved; }); } }
	/// <summary>
	/// Manually changes a to-do's status. To-dos owned by other workflows are refused: future
	/// documents, assist questions, communication items, node mirrors and wait links. Ended to-dos
	/// cannot be rewritten, cancelling needs a reason and is refused for blocking to-dos, and
	/// completing a field to-do requires the field to be confirmed. Completing also records the
	/// checked data for later drift detection.
	/// </summary>
	public GuidedTodo ChangeTodo(string id, int revision, TodoStatus status, string reason = "") { lock (session.Gate) { var actor = Actor(); var before = Todo(id); var order = ReadOrder(before.OrderId); Editable(order); if (before.Status == status && status is TodoStatus.Complete or TodoStatus.Cancelled) return before; if (before.SourceKey.StartsWith("future:")) throw new InvalidOperationException("请在文件准备中核对完成依据，不能只勾选完成。"); if (before.SourceKey.StartsWith("assist:question:") && status == TodoStatus.Complete) throw new InvalidOperationException("请确认对应沟通候选后结束该问题等待。"); if (before.SourceKey.StartsWith("communication:")) throw new InvalidOperationException("请回到沟通事项逐项处理，不能直接结束待办。"); if (before.SourceKey.StartsWith("node:")) throw new InvalidOperationException("流程待办请回到原任务处理，不能绕过流程条件。"); if (before.Revision != revision) throw new InvalidOperationException("待办已变化，请刷新。"); if (!Enum.IsDefined(status) || before.Status is TodoStatus.Complete or TodoStatus.Cancelled) throw new InvalidOperationException("已结束待办不能直接改写，请保留历史。"); if (status == TodoStatus.Cancelled && (string.IsNullOrWhiteSpace(reason) || before.Blocking)) throw new InvalidOperationException("不适用须填写原因；阻断事项必须实际确认，不能跳过。"); if (status == TodoStatus.Complete && before.FieldKey is not null && order.Fields.GetValueOrDefault(before.FieldKey)?.Status != InformationStatus.CONFIRMED) throw new InvalidOperationException("请先填写并确认原资料，不能只勾选完成。"); if (before.WaitingId is not null) throw new InvalidOperationException("流程等待请使用已经回复，返回原任务。"); return session.Db.Write(() => { var changed = SaveTodo(before, before with { Status = status, Reason = reason, NeedsRecheck = status != TodoStatus.Complete && before.NeedsRecheck, CompletedUtc = status == TodoStatus.Complete ? Now : before.CompletedUtc, WaitingSinceUtc = status == TodoStatus.Waiting ? Now : before.WaitingSinceUtc, CheckedData = status == TodoStatus.Complete ? Checked(order, before.RecheckDependencies) : before.CheckedData }, actor, status == TodoStatus.Cancelled ? "跳过待办" : status == TodoStatus.Complete ? "完成前置事项" : status == TodoStatus.Waiting ? "创建等待" : before.Status == TodoStatus.Waiting ? "结束等待" : "调整待办状态"); Refresh(order, actor); return changed; }); } }
	/// <summary>
	/// Changes dates and owner only. The suggested date may not fall after the deadline, and the
	/// owner must match exactly one user row.
	/// </summary>
	public GuidedTodo SetTodoDates(string id, int revision, DateOnly? suggested, DateOnly? deadline, DateOnly? followUp, int advanceDays, string ownerId) { lock (session.Gate) { var actor = Actor(); var t = Todo(id); Editable(ReadOrder(t.OrderId)); if (t.Revision != revision || t.Status is TodoStatus.Complete or TodoStatus.Cancelled) throw new InvalidOperationException("待办已变化或结束。"); if (advanceDays is < 0 or > 3650 || (suggested is { } s && deadline is { } d && s > d) || Convert.ToInt64(session.Db.Scalar("SELECT COUNT(*) FROM users WHERE id=$id", ("$id", ownerId))) != 1) throw new ArgumentException("日期顺序、提前天数或负责人无效。"); return session.Db.Write(() => SaveTodo(t, t with { SuggestedDate = suggested, Deadline = deadline, FollowUpDate = followUp, AdvanceDays = advanceDays, OwnerId = ownerId }, actor, "修改截止时间")); } }
	/// <summary>
	/// Combined edit of dates and status with the same guards as ChangeTodo. The status guards for
	/// node, wait and communication to-dos apply only when the status actually changes, so their
	/// dates stay editable. Date changes are audited separately from the status change.
	/// </summary>
	public GuidedTodo EditTodo(string id, int revision, DateOnly? suggested, DateOnly? deadline, DateOnly? followUp, int advanceDays, TodoStatus status, string reason) { lock (session.Gate) { var actor = Actor(); var t = Todo(id); var order = ReadOrder(t.OrderId); Editable(order); if (t.SourceKey.StartsWith("future:")) throw new InvalidOperationException("请回到文件准备确认原件和依据。"); if (t.Revision != revision || t.Status is TodoStatus.Complete or TodoStatus.Cancelled) throw new InvalidOperationException("待办已变化或结束。"); if (!Enum.IsDefined(status) || advanceDays is < 0 or > 3650 || (suggested is { } s && deadline is { } d && s > d) || reason.Length > 8000) throw new ArgumentException("请检查日期、天数和说明。"); if (status == TodoStatus.Complete && t.SourceKey.StartsWith("assist:question:")) throw new InvalidOperationException("请确认对应沟通候选后结束该问题等待。"); if (status != t.Status && t.SourceKey.StartsWith("communication:")) throw new InvalidOperationException("请回到沟通事项逐项处理。"); if (status != t.Status && (t.SourceKey.StartsWith("node:") || t.WaitingId is not null)) throw new InvalidOperationException("请返回原任务处理流程待办。"); if (status == TodoStatus.Cancelled && (string.IsNullOrWhiteSpace(reason) || t.Blocking)) throw new InvalidOperationException("请填写原因；阻断事项不能跳过。"); if (status == TodoStatus.Complete && t.FieldKey is not null && order.Fields.GetValueOrDefault(t.FieldKey)?.Status != InformationStatus.CONFIRMED) throw new InvalidOperationException("请先确认原资料。"); return session.Db.Write(() => { var datesChanged = t.SuggestedDate != suggested || t.Deadline != deadline || t.FollowUpDate != followUp || t.AdvanceDays != advanceDays; var changed = SaveTodo(t, t with { SuggestedDate = suggested, Deadline = deadline, FollowUpDate = followUp, AdvanceDays = advanceDays, Status = status, Reason = reason, NeedsRecheck = status != TodoStatus.Complete && t.NeedsRecheck, CompletedUtc = status == TodoStatus.Complete ? Now : t.CompletedUtc, WaitingSinceUtc = status == TodoStatus.Waiting ? (t.WaitingSinceUtc ?? Now) : t.WaitingSinceUtc, CheckedData = status == TodoStatus.Complete ? Checked(order, t.RecheckDependencies) : t.CheckedData }, actor, status == TodoStatus.Cancelled ? "跳过待办" : status == TodoStatus.Complete ? "完成前置事项" : status == TodoStatus.Waiting ? "创建等待" : t.Status == TodoStatus.Waiting ? "结束等待" : "修改待办"); if (datesChanged) session.Audit.Append(actor, "修改截止时间", t.OrderId, t, changed); Refresh(order, actor); return changed; }); } }
	/// <summary>
	/// Records that a reply arrived. Wait-linked to-dos delegate to ResumeWaiting, which takes the
	/// same lock again on this thread. Other to-dos move to Now so the answer can be recorded.
	/// Calling it again after a reply returns the node id without changing anything.
	/// </summary>
	public string ReplyToTodo(string id, int revision) { lock (session.Gate) { var actor = Actor(); var t = Todo(id); var order = ReadOrder(t.OrderId); Editable(order); if (t.SourceKey.StartsWith("future:")) throw new InvalidOperationException("请回到文件准备确认原件和依据。"); if (t.Status == TodoStatus.Complete || (t.Status == TodoStatus.Now && t.Reason == "已收到回复，请记录确认结果")) return t.NodeId; if (t.Revision != revision || t.Status != TodoStatus.Waiting) throw new InvalidOperationException("等待已经结束或发生变化，请刷新。"); if (t.WaitingId is not null) { var node = Node(t.OrderId, t.NodeId); ResumeWaiting(t.OrderId, t.NodeId, node.Revision); return t.NodeId; } session.Db.Write(() => { SaveTodo(t, t with { Status = TodoStatus.Now, Reason = "已收到回复，请记录确认结果" }, actor, "结束等待"); Refresh(order, actor); return 0; }); return t.NodeId; } }
	/// <summary>
	/// Moves an order to a newer guidance pack. Existing rules must be carried over unchanged, new
	/// rules must be added under new ids, and any rule that would apply must reference nodes
	/// present in the order's flow. Returns false for terminal orders or an unchanged version.
	/// </summary>
	public bool UpgradeGuidance(string id, int version)
	{
		lock (session.Gate)
		{
			var actor = session.Auth.Require(Permission.ManageUsers); var order = ReadOrder(id); var previous = GuideVersion(id);
			if (Frozen(order.Status) || version == previous) return false;
			if (version < previous) throw new InvalidOperationException("指导版本不能降级。"); var next = Pack(version); var old = Pack(previous); var keys = NodesInternal(id).Select(n => n.Definition.NodeId).ToHashSet();
			// Only rules whose trigger currently matches are checked. A rule that does not apply
			// yet may name nodes the flow lacks.
			if (next.Rules.Any(r => All(order, r.Trigger) && new[] { r.StartNode, r.LatestNode, r.UseNode }.Any(k => !keys.Contains(k)))) throw new InvalidOperationException("相关规则引用的流程节点不存在，请先升级对应流程。");
			foreach (var rule in old.Rules) if (Json(next.Rules.FirstOrDefault(r => r.Id == rule.Id) ?? throw new InvalidOperationException("增量规则不能删除原规则。")) != Json(rule)) throw new InvalidOperationException("已有规则保持不变，变化请用新的规则标识追加。");
			return session.Db.Write(() => { session.Db.Execute("UPDATE order_guidance SET content_version=$v WHERE order_id=$o", ("$v", version), ("$o", id)); Refresh(order, actor); session.Audit.Append(actor, "增量升级指导规则", id, previous, version); return true; });
		}
	}
	#endregion
	#region Cargo & Loading Guidance
	/// <summary>
	/// Keeps one "cargo:labels" to-do open with the latest details. If it had been completed, it
	/// reopens with NeedsRecheck.
	/// </summary>
	internal void CargoLabelReminder(string orderId, string details, UserInfo actor)
	{
		var source = "cargo:labels"; var old = TodosInternal(orderId).FirstOrDefault(t => t.SourceKey == source);
		SaveTodo(old, (old ?? new GuidedTodo { Id = Id(), OrderId = orderId, NodeId = "shipping_ready", SourceKey = source, OwnerId = actor.Id, CreatedUtc = Now }) with { Title = "核实特殊标签及目的地语言要求", Description = "请向客户和相关专业渠道确认，不代表已经满足法规。\n" + details, Status = TodoStatus.Now, Priority = 80, LatestNode = "shipping_ready", UseNode = "shipping_ready", NeedsRecheck = old?.Status == TodoStatus.Complete }, actor, "同步特殊标签前置事项");
  	}

	/// <summary>
	/// Called when cargo or inspection data changes. It reopens shipping_ready and refreshes, keeps
	/// the "cargo:attention" to-do open while inspection reports a shipping block, and creates a
	/// one-time wood packaging reminder when asked.
	/// </summary>
	internal void SyncCargo(string orderId, string reason, bool wood, UserInfo actor)
	{
		var order = ReadOrder(orderId); Invalidate(order, ["Cargo"], actor, ["shipping_ready"]); Refresh(order, actor);
		var source = "cargo:attention"; var existing = TodosInternal(orderId).FirstOrDefault(t => t.SourceKey == source); var inspection = session.Inspection.ShippingBlock(orderId);
		SaveTodo(existing, (existing ?? new GuidedTodo { Id = Id(), OrderId = orderId, NodeId = "shipping_ready", SourceKey = source, OwnerId = actor.Id, CreatedUtc = Now }) with { Title = "核对验货和实际包装", Description = inspection ?? reason, Status = inspection is null ? TodoStatus.Complete : TodoStatus.Now, Reason = reason, Priority = 100 }, actor, "同步货物检查提醒");
		if (wood)
		{
			// The wood reminder is created once and never updated afterwards. Later calls with
			// wood true leave an existing one as it is.
			source = "cargo:wood"; existing = TodosInternal(orderId).FirstOrDefault(t => t.SourceKey == source);
			if (existing is null) SaveTodo(null, new GuidedTodo { Id = Id(), OrderId = orderId, NodeId = "shipping_ready", SourceKey = source, OwnerId = actor.Id, CreatedUtc = Now, Title = "核实木质包装的运输及目的地要求", Description = "请向相关专业人员或官方渠道核实木质包装要求；此提醒不代表一定需要某项证书或处理。", Status = TodoStatus.Now, Priority = 80, LatestNode = "shipping_ready", UseNode = "shipping_ready" }, actor, "创建木质包装前置提醒");
		}
	}
	/// <summary>
	/// Closes the factory packing to-do for loading when it exists and is still open.
	/// </summary>
	internal void CompleteLoadingPacking(string order, UserInfo actor)
	{
		var loading = TodosInternal(order).FirstOrDefault(t => t.SourceKey == "loading:装柜前厂家包装确认");
		if (loading is not null && loading.Status is not (TodoStatus.Complete or TodoStatus.Cancelled)) SaveTodo(loading, loading with { Status = TodoStatus.Complete, Reason = "厂家包装与方向/堆叠已确认，返回装柜分析" }, actor, "完成厂家装柜资料待办");
	}
	/// <summary>
	/// One to-do per title under "loading:". An open one is left alone; a closed one is reopened
	/// with NeedsRecheck, and a new one is created without that flag.
	/// </summary>
	internal void LoadingTodo(string order, string title, string text, UserInfo actor)
	{
		var key = "loading:" + title; var old = TodosInternal(order).FirstOrDefault(t => t.SourceKey == key);
		if (old is not null && old.Status is not (TodoStatus.Complete or TodoStatus.Cancelled)) return;
		SaveTodo(old, (old ?? new GuidedTodo { Id = Id(), OrderId = order, NodeId = "shipping_ready", SourceKey = key, OwnerId = actor.Id, CreatedUtc = Now }) with { Title = title, Description = text, Status = TodoStatus.Now, NeedsRecheck = old is not null, Priority = 85, LatestNode = "shipping_ready", UseNode = "shipping_ready" }, actor, "装柜事项与费用复核");
	}

	#endregion
	#region Pricing & Matching
	/// <summary>
	/// Same open-or-reopen pattern as LoadingTodo, keyed by scope and title on the requirements
	/// node.
	/// </summary>
	internal void MatchingTodo(string order, string title, string text, UserInfo actor, string scope = "")
	{
		var key = "matching:" + scope + ":" + title; var old = TodosInternal(order).FirstOrDefault(t => t.SourceKey == key);
		if (old is not null && old.Status is not (TodoStatus.Complete or TodoStatus.Cancelled)) return;
		SaveTodo(old, (old ?? new GuidedTodo { Id = Id(), OrderId = order, NodeId = "requirements", SourceKey = key, OwnerId = actor.Id, CreatedUtc = Now }) with { Title = title, Description = text, Status = TodoStatus.Now, NeedsRecheck = old is not null, Priority = 85 }, actor, "需求方案核对待办");
	}

	/// <summary>
	/// Reopens pricing_ready and its downstream nodes after pricing input changes. It takes no lock
	/// and requires EditOrders from the current user.
	/// </summary>
	internal void NotifyPricingChange(string id)
	{
		var actor = Actor();
		var order = ReadOrder(id);
		Invalidate(order, ["PricingInput"], actor, ["pricing_ready"]);
		Refresh(order, actor);
	}

	/// <summary>
	/// Mirrors unknown cost lines into waiting to-dos keyed "pricing:&lt;cost id&gt;". Every
	/// included cost with Unknown certainty gets one open to-do, and to-dos whose cost was since
	/// filled in or excluded are completed. A closed to-do for a cost that becomes unknown again is
	/// reopened under its old id.
	/// </summary>
	internal void SyncPricingQuestions(string id, PricingInput input, PricingCatalog catalog)
	{
		var actor = Actor();
		foreach (var cost in input.Costs.Where(c => c.Included && c.Certainty == CostCertainty.Unknown))
		{
			if (!TodosInternal(id).Any(t => t.SourceKey == "pricing:" + cost.Id && t.Status is not TodoStatus.Complete and not TodoStatus.Cancelled))
			{
				var old = TodosInternal(id).FirstOrDefault(t => t.SourceKey == "pricing:" + cost.Id);
				var label = catalog.Categories.FirstOrDefault(x => x.Code == cost.Category)?.Name ?? "费用";
				// Freight, domestic transport and port costs go to "forwarder", bank costs to
				// "finance", and certification to "certification". Every other category falls back
				// to "supplier".
				var who = cost.Category switch { "freight" or "domestic_transport" or "port" => "forwarder", "bank" => "finance", "certification" => "certification", _ => "supplier" };
				SaveTodo(old, new GuidedTodo { Id = old?.Id ?? Id(), OrderId = id, NodeId = "pricing_ready", SourceKey = "pricing:" + cost.Id, ContentVersion = 1, Title = "确认" + label, Description = "请确认费用金额、币种、日期和依据。Please confirm the amount, currency, date and basis of this cost item.", ResponsibilityId = who, OwnerId = actor.Id, CreatedUtc = old?.CreatedUtc ?? Now, WaitingSinceUtc = Now, Status = TodoStatus.Waiting, LatestNode = "pricing_ready", Reason = "报价前需要确认或明确标注预估；请回到成本报价页面填写。" }, actor, "创建费用等待");
			}
		}
		foreach (var old in TodosInternal(id).Where(t => t.SourceKey.StartsWith("pricing:") && t.Status is not TodoStatus.Complete and not TodoStatus.Cancelled))
		{
			if (!input.Costs.Any(c => "pricing:" + c.Id == old.SourceKey && c.Included && c.Certainty == CostCertainty.Unknown)) SaveTodo(old, old with { Status = TodoStatus.Complete, CompletedUtc = Now, Reason = "费用已录入或已明确移出本次计算" }, actor, "结束费用等待");
		}
	}
	#endregion
	#region Dependent Matching
	/// <summary>
	/// Translates confirmed spec changes into node rechecks. Quote or supplier price impacts make
	/// pricing stale and seed pricing_ready; production or sample impacts seed goods_ready;
	/// logistics or weight/CBM seed shipping_ready; customs seeds requirements. Refresh runs even
	/// when no impact matched.
	/// </summary>
	internal void SpecificationChanged(string order, string[] impacts, UserInfo actor)
	{
		var b = ReadOrder(order);
		var seeds = new List<string>();
		if (impacts.Intersect(["Quote", "SupplierPrice"]).Any()) { session.Pricing.InvalidateOrder(order, "已确认动态规格发生变化，请同步并重算报价草稿。"); seeds.Add("pricing_ready"); }
		if (impacts.Contains("Production") || impacts.Contains("Sample")) seeds.Add("goods_ready");
		if (impacts.Contains("Logistics") || impacts.Contains("WeightCbm")) seeds.Add("shipping_ready");
		if (impacts.Contains("Customs")) seeds.Add("requirements");
		if (seeds.Count > 0) Invalidate(b, ["DynamicSpecification"], actor, seeds);
		Refresh(b, actor);
	}
	#endregion
	#region Order Todo Helpers
	/// <summary>
	/// Mirrors one future-document requirement into a "future:" to-do. The category text and state
	/// choose the status, with anything unmatched becoming Now. It writes only when status,
	/// recheck, blocking or reason changed.
	/// </summary>
	internal void SyncFuture(FutureView v)
	{
		lock (session.Gate)
		{
			var r = v.Requirement; var actor = session.Auth.Require(Permission.EditOrders);
			var old = TodosInternal(r.OrderId).SingleOrDefault(t => t.SourceKey == "future:" + r.Id);
			var status = v.Category == "已完成" ? TodoStatus.Complete : v.Category == "当前不适用" ? TodoStatus.Cancelled : r.State == FutureState.Waiting ? TodoStatus.Waiting : v.Category == "以后处理，软件已记住" ? TodoStatus.Later : TodoStatus.Now;
			var next = (old ?? new GuidedTodo { Id = Id(), OrderId = r.OrderId, SourceKey = "future:" + r.Id, CreatedUtc = Now, OwnerId = actor.Id }) with
			{
				Title = r.Definition.Title, Description = r.Definition.Why + "\n" + r.Definition.Ask, NodeId = r.Definition.StartNode, LatestNode = r.Definition.LatestNode, ResponsibilityId = r.Definition.Who,
				Status = status, Blocking = v.Blocking, NeedsRecheck = r.NeedsRecheck, Reason = r.Reason
			};
			// Title, description and node changes alone do not trigger a save, because only these
			// four fields are compared.
			if (old is not null && old.Status == next.Status && old.NeedsRecheck == next.NeedsRecheck && old.Blocking == next.Blocking && old.Reason == next.Reason) return;
			session.Db.Write(() => { SaveTodo(old, next, actor, "更新前置文件待办"); return 0; });
		}
	}

	#endregion
	#region Shipment & Assist Todos
	/// <summary>
	/// Syncs a shipment into to-dos. It reopens shipping and closing nodes, keeps one summary to-do
	/// per shipment that needs attention when delayed, when an actual difference is explained or
	/// when plan warnings exist, and adds dated milestone reminders. Arrived or cancelled shipments
	/// complete these to-dos.
	/// </summary>
	internal void SyncShipment(ShipmentRecord s, UserInfo actor)
	{
		var order = ReadOrder(s.OrderId); Invalidate(order, ["Shipment"], actor, ["shipping_ready", "closing_ready"]); Refresh(order, actor);
		var key = "shipment:" + s.Id; var existing = TodosInternal(s.OrderId).FirstOrDefault(t => t.SourceKey == key);
		var warnings = session.Shipments.PlanWarnings(s.Id);
		// The ?. makes a shipment without actual data count as having no difference.
		var needs = s.Status == ShipmentStatus.Delayed || s.Actual?.DifferenceReason.Length > 0 || warnings.Length > 0;
		SaveTodo(existing, (existing ?? new GuidedTodo
		{
			Id = Id(), OrderId = s.OrderId, NodeId = "shipping_ready", SourceKey = key, OwnerId = actor.Id, CreatedUtc = Now
		}) with
		{
			Title = s.Number + "：核对本批发运", Description = s.Reason + "；请检查交期、时效文件、CI/PL及后续收款。" + string.Join("；", warnings),
			Status = s.Status is ShipmentStatus.Arrived or ShipmentStatus.Cancelled ? TodoStatus.Complete : needs ? TodoStatus.Now : TodoStatus.Later,
			Priority = needs ? 95 : 60, NeedsRecheck = needs, LatestNode = "shipping_ready", UseNode = "shipping_ready"
		}, actor, "同步发运任务");
		foreach (var milestone in new[] { ("documents", "文件截止", s.Plan.DocumentDeadline), ("handover", "交货/进港截止", s.Plan.HandoverDeadline), ("loading", "计划装货", s.Plan.LoadingDate) })
		{
			var source = key + ":" + milestone.Item1; var old = TodosInternal(s.OrderId).FirstOrDefault(t => t.SourceKey == source);
			// A milestone without a date creates nothing. An existing milestone to-do is still
			// updated, possibly with a null deadline, once its date is cleared.
			if (old is not null || milestone.Item3 is not null)
				SaveTodo(old, (old ?? new GuidedTodo { Id = Id(), OrderId = s.OrderId, NodeId = "shipping_ready", SourceKey = source, OwnerId = actor.Id, CreatedUtc = Now }) with
				{
					Title = s.Number + "：" + milestone.Item2, Description = "以实际运输资料确认的日期为准。", Deadline = milestone.Item3,
					Status = s.Status is ShipmentStatus.Arrived or ShipmentStatus.Cancelled ? TodoStatus.Complete : TodoStatus.Later, Priority = 75, LatestNode = "shipping_ready"
				}, actor, "同步运输日期提醒");
		}
	}

	/// <summary>
	/// Creates a to-do for one assist item only once per key. Any existing to-do is returned
	/// unchanged, whatever its status.
	/// </summary>
	internal GuidedTodo AssistTodo(string order, string node, string key, string title, string description, MessageRole role, bool waiting, string latest, UserInfo actor)
	{
		var existing = TodosInternal(order).SingleOrDefault(t => t.SourceKey == "assist:" + key);
		if (existing is not null) return existing;
		string who = role == MessageRole.Customer ? "customer" : role == MessageRole.Supplier ? "supplier" : role == MessageRole.Logistics ? "forwarder" : role == MessageRole.Customs ? "customs" : "other";
		// A role whose mapped responsibility is missing from the order's pack falls back to
		// "other", rather than failing as Wait does.
		if (!Guidance(order).Responsibilities.Any(r => r.Id == who)) who = "other";
		return SaveTodo(null, new GuidedTodo { Id = Id(), OrderId = order, NodeId = node, SourceKey = "assist:" + key, Title = title, Description = description, ResponsibilityId = who, OwnerId = actor.Id, CreatedUtc = Now, ContentVersion = 1, LatestNode = latest, Status = waiting ? TodoStatus.Waiting : TodoStatus.Now, WaitingSinceUtc = waiting ? Now : null }, actor, "创建沟通逐项待办");
	}

	/// <summary>
	/// Single throws when the to-do id is not found in this order.
	/// </summary>
	internal void FinishAssistQuestion(string order, string todo, UserInfo actor)
	{
		var old = TodosInternal(order).Single(x => x.Id == todo);
		if (old.Status is TodoStatus.Complete or TodoStatus.Cancelled) return;
		SaveTodo(old, old with { Status = TodoStatus.Complete, CompletedUtc = Now, Reason = "该问题对应候选已经用户明确确认" }, actor, "结束已确认问题等待");
	}

	/// <summary>
	/// Accepting a candidate completes its to-do and rejecting cancels it. A missing or already
	/// closed to-do is ignored.
	/// </summary>
	internal void FinishAssistCandidate(string order, string candidate, bool accepted, UserInfo actor)
	{
		var old = TodosInternal(order).SingleOrDefault(x => x.SourceKey == "assist:candidate:" + candidate);
		if (old is not null && old.Status is not TodoStatus.Complete and not TodoStatus.Cancelled) SaveTodo(old, old with { Status = accepted ? TodoStatus.Complete : TodoStatus.Cancelled, CompletedUtc = Now, Reason = accepted ? "已确认并转入原业务复核" : "已拒绝该候选，询问等待保留" }, actor, "处理沟通候选待办");
	}
	#endregion
	#region Deal, Communication & Customs
	/// <summary>
	/// Applies agreed deal terms to the order. Item lines are rebuilt from the baseline with
	/// confirmed quantities, the specification and English name are stored inside each product
	/// snapshot, six trade fields are set as CONFIRMED, and nodes affected by the revision are
	/// flagged through RecheckDeal. The lines do not pass through Validate.
	/// </summary>
	internal void ApplyDeal(DealBaseline baseline, RevisionImpact[] impacts, UserInfo actor)
	{
		var order = ReadOrder(baseline.OrderId);
		var terms = baseline.Terms;
		// Lines without a product snapshot get a minimal product record carrying just the line
		// name. Copying Fields into a new dictionary keeps the baseline's own snapshot unmodified.
		var items = terms.Lines.Select(line => new OrderItem
		{
			Id = line.Id, ProductId = line.ProductId, ProductVersionId = line.ProductVersionId,
			ProductSnapshot = (line.ProductSnapshot ?? new MasterRecord { Kind = "product", Name = line.Name }) with { Fields = new Dictionary<string, string>(line.ProductSnapshot?.Fields ?? new Dictionary<string, string>()) { ["Specifications"] = line.Specification, ["EnglishName"] = line.EnglishName } },
			Name = line.Name, Quantity = line.Quantity, Unit = line.Unit, QuantityStatus = InformationStatus.CONFIRMED
		}).ToArray();
		var draft = DraftOf(order) with { Items = items };
		var fields = Fields(draft);
		foreach (var (key, value) in new[] { ("TradeTerm", terms.TradeTerm), ("NamedPlace", terms.NamedPlace), ("Packing", terms.Packing), ("Delivery", terms.Delivery), ("Payment", terms.Payment), ("Currency", terms.Currency) })
			fields[key] = new OrderField(value, InformationStatus.CONFIRMED);
		var updated = order with { Items = items, Fields = fields, Revision = order.Revision + 1, UpdatedUtc = Now };
		PersistOrder(updated, actor, true);
		RecheckDeal(baseline.OrderId, impacts, actor);
	}
	/// <summary>
	/// Flags nodes named by revision impacts for recheck and records which completed state each
	/// impact applies to. Nodes not yet started, available or blocked are skipped because there is
	/// nothing to recheck.
	/// </summary>
	internal void RecheckDeal(string order, RevisionImpact[] impacts, UserInfo actor)
	{
		foreach (var node in NodesInternal(order))
		{
			var related = impacts.Where(i => i.Node == node.Definition.NodeId).ToArray();
			if (related.Length == 0 || node.Status is not (NodeStatus.IN_PROGRESS or NodeStatus.WAITING or NodeStatus.COMPLETE or NodeStatus.SKIPPED or NodeStatus.NEEDS_RECHECK)) continue;
			// One row is written per revision and rule version pair. INSERT OR IGNORE keeps the
			// first row, so replaying the same impacts records nothing new. The recorded
			// completion time falls back to the first completion, then to NULL.
			foreach (var group in related.GroupBy(i => (i.RevisionId, i.RuleVersion)))
				session.Db.Execute("INSERT OR IGNORE INTO baseline_node_rechecks VALUES($r,$n,$v,$c,$j,$t,$a)", ("$r", group.Key.RevisionId), ("$n", node.Id), ("$v", group.Key.RuleVersion), ("$c", node.CompletedUtc ?? node.FirstCompletedUtc ?? (object)DBNull.Value), ("$j", Json(group.SelectMany(i => i.Changes).Distinct().ToArray())), ("$t", Now), ("$a", actor.Id));
			var keys = related.SelectMany(i => i.Changes.Select(c => c.Field)).Distinct();
			SaveNode(node, node with { PendingRecheck = true, Status = node.Status == NodeStatus.WAITING ? NodeStatus.WAITING : NodeStatus.NEEDS_RECHECK, CompletedUtc = null, ChangedKeys = node.ChangedKeys.Union(keys).ToArray(), Reason = "订单变更需要重新检查：" + string.Join("、", related.Select(i => i.Name)) }, "成交变更触发重新检查", actor);
		}
		Refresh(ReadOrder(order), actor);
	}
	/// <summary>
	/// Mirrors a communication item into a "communication:" to-do. Resolved items complete it, void
	/// items cancel it, and waiting items wait. Open items with any temporary mode other than None
	/// block their latest node. Node() makes the item's latest node required to exist in the flow.
	/// </summary>
	internal GuidedTodo CommunicationTodo(CommunicationItem item, UserInfo actor)
	{
		var old = TodosInternal(item.OrderId).SingleOrDefault(t => t.SourceKey == "communication:" + item.Id);
		// The completion time is set to now on every sync of a closed item. SaveTodo's JSON check
		// therefore rarely treats a closed item as unchanged.
		var closed = item.Status is CommunicationStatus.Resolved or CommunicationStatus.Void;
		var next = new GuidedTodo
		{
			Id = old?.Id ?? Id(), OrderId = item.OrderId, NodeId = Node(item.OrderId, item.LatestNode).Definition.NodeId, SourceKey = "communication:" + item.Id,
			Title = item.Candidate.Label, Description = item.Candidate.Question + "\n" + item.Reason,
			ResponsibilityId = item.Temporary switch { TemporaryMode.Customer => "customer", TemporaryMode.Supplier => "supplier", TemporaryMode.Official => "official", _ => "other" },
			OwnerId = actor.Id, CreatedUtc = old?.CreatedUtc ?? Now,
			Status = item.Status == CommunicationStatus.Void ? TodoStatus.Cancelled : item.Status == CommunicationStatus.Resolved ? TodoStatus.Complete : item.Status == CommunicationStatus.Waiting ? TodoStatus.Waiting : item.Temporary is TemporaryMode.Customer or TemporaryMode.Supplier or TemporaryMode.Deferred ? TodoStatus.Later : TodoStatus.Now,
			LatestNode = item.LatestNode, Blocking = !closed && item.Temporary != TemporaryMode.None,
			WaitingSinceUtc = item.Status == CommunicationStatus.Waiting ? old?.WaitingSinceUtc ?? Now : null,
			CompletedUtc = closed ? Now : null, Reason = item.Reason, ContentVersion = 1
		};
		var saved = SaveTodo(old, next, actor, "同步沟通事项待办");
		Refresh(ReadOrder(item.OrderId), actor);
		return saved;
	}
	/// <summary>
	/// Writes a quantity agreed in communication onto one line, marks it CONFIRMED, and follows the
	/// normal update path: baseline protection, validation, persistence, invalidation of Quantity
	/// and Unit, stale pricing, and a refresh. There is no revision check, unlike Update.
	/// </summary>
	internal void ApplyCommunicationQuantity(string id, string item, decimal quantity, string unit, UserInfo actor)
	{
		var before = ReadOrder(id);
		var draft = DraftOf(before) with { Items = [.. before.Items.Select(i => i.Id == item ? i with { Quantity = quantity, Unit = unit, QuantityStatus = InformationStatus.CONFIRMED } : i)] };
		session.Baselines.ProtectOrder(before, draft);
		draft = Validate(draft, before);
		var order = before with { Items = draft.Items, Fields = Fields(draft), Revision = before.Revision + 1, UpdatedUtc = Now };
		PersistOrder(order, actor, true);
		Invalidate(order, ["Quantity", "Unit"], actor);
		session.Pricing.InvalidateOrder(id, "沟通确认数量后请重算报价");
		Refresh(order, actor);
		session.Audit.Append(actor, "沟通确认更新成交前数量", id, before, order);
	}
	/// <summary>
	/// Tracks one customs question as a to-do under "customs:&lt;record&gt;:&lt;issue key&gt;".
	/// Asking sets it to Waiting under official check. A reply moves it to Now with UNKNOWN status,
	/// because the answer still needs checking. Replying without an open wait throws.
	/// </summary>
	internal void CustomsWaiting(ClearanceRecord record, CustomsIssue issue, UserInfo actor, bool replied)
	{
		var key = "customs:" + record.Id + ":" + issue.Key;
		var existing = TodosInternal(record.OrderId).FirstOrDefault(t => t.SourceKey == key);
		if (replied && (existing is null || existing.Status != TodoStatus.Waiting)) throw new InvalidOperationException("这项没有正在等待的确认，不能重复结束等待。");
		SaveTodo(existing, (existing ?? new GuidedTodo { Id = Id(), OrderId = record.OrderId, NodeId = "shipping_ready", SourceKey = key, OwnerId = actor.Id, CreatedUtc = Now }) with { Title = issue.Title, Description = issue.Ask, Status = replied ? TodoStatus.Now : TodoStatus.Waiting, WaitingSinceUtc = replied ? null : existing?.WaitingSinceUtc ?? Now, Priority = 85, LatestNode = "shipping_ready", ResponsibilityId = "official", InformationStatus = replied ? InformationStatus.UNKNOWN : InformationStatus.OFFICIAL_CHECK }, actor, replied ? "报关资料收到回复，仍需核对" : "报关资料待专业确认");
	}
	/// <summary>
	/// Syncs the record-level customs to-do and closes issue to-dos whose issue is now confirmed. A
	/// finished record still needing recheck stays open. Records flagged for recheck reopen the
	/// shipping and closing nodes.
	/// </summary>
	internal void SyncCustoms(ClearanceRecord record, UserInfo actor)
	{
		var key = "customs:" + record.Id;
		var existing = TodosInternal(record.OrderId).FirstOrDefault(t => t.SourceKey == key);
		var finished = record.Status is ClearanceStatus.EXPORTED or ClearanceStatus.CANCELLED;
		var attention = record.NeedsRecheck || record.Status is ClearanceStatus.INSPECTION or ClearanceStatus.EXCEPTION;
		SaveTodo(existing, (existing ?? new GuidedTodo { Id = Id(), OrderId = record.OrderId, NodeId = "shipping_ready", SourceKey = key, OwnerId = actor.Id, CreatedUtc = Now }) with { Title = record.Number + "：出口资料准备与确认", Description = record.Reason + "；从本批报关资料继续处理。", Status = finished && !record.NeedsRecheck ? TodoStatus.Complete : attention ? TodoStatus.Now : TodoStatus.Later, Priority = attention ? 98 : 70, NeedsRecheck = record.NeedsRecheck, LatestNode = "shipping_ready", ResponsibilityId = "official", InformationStatus = finished ? InformationStatus.CONFIRMED : InformationStatus.OFFICIAL_CHECK }, actor, "同步报关资料待办");
		var issues = session.Customs.Issues(record.Id);
		foreach (var todo in TodosInternal(record.OrderId).Where(t => t.SourceKey.StartsWith(key + ":") && t.Status is not TodoStatus.Complete and not TodoStatus.Cancelled))
		{
			// Recovers the issue key from the child source key. Example: key "customs:R1" with
			// source "customs:R1:HsCode" gives "HsCode".
			var field = todo.SourceKey[(key.Length + 1)..];
			if (issues.Any(c => c.Key == field && c.Confidence == EvidenceConfidence.Confirmed)) SaveTodo(todo, todo with { Status = TodoStatus.Complete, CompletedUtc = Now, InformationStatus = InformationStatus.CONFIRMED }, actor, "报关资料确认后完成待办");
		}
		if (record.NeedsRecheck) Invalidate(ReadOrder(record.OrderId), ["Customs"], actor, ["shipping_ready", "closing_ready"]);
	}
	#endregion
}
#endregion
