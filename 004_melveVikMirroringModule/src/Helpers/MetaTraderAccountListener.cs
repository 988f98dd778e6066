/*
 * Keeps a live copy of one terminal connection's order list by polling it and diffing each reply
 * against the previous one. Start sends the first "orders" request, and every orders reply
 * triggers the next request after a short delay. Replies that begin with the "orders" header
 * are parsed as CSV rows into order models. The first parsed snapshot only fills the ticket-keyed
 * dictionary. Each later snapshot is compared with that dictionary to raise opened, modified and
 * closed events. OnOrdersReceived fires for every snapshot, including the first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using melveVik.MirroringModule.Models;
using CsvHelper;

namespace melveVik.MirroringModule.Helpers;

/*
 * Declares the callbacks a MetaTraderAccountListener raises on an exception or when it reports a
 * batch of orders.
 */
public delegate void ExceptionEventHandler(MetaTraderAccountListener sender, Exception e);
public delegate void OrdersChangedHandler(MetaTraderAccountListener sender, MetaTraderOrderModel[] orders);

public class MetaTraderAccountListener : IDisposable
{
	private readonly MetaTraderAccountClient _client;
	private bool _isRunning;
	private bool _isOrdersPopulated;
	private bool _isDisposed;
	/// <summary>
	/// Tracked orders keyed by Ticket, holding the instance from the most recent snapshot that
	/// contained each ticket; the comparison in InvokeEvents uses it as the previous state.
	/// </summary>
	private readonly ConcurrentDictionary<long, MetaTraderOrderModel> _orders = new ConcurrentDictionary<long, MetaTraderOrderModel>();

	public MetaTraderAccountListener(MetaTraderAccountClient client)
	{
		_client = client;
		_client.OnMessageReceivedEvent += Client_OnMessageReceivedEvent;
	}

	public IEnumerable<MetaTraderOrderModel> Orders => _orders.Values.ToArray();

	public void Dispose()
	{
		_isDisposed = true;
		_client.OnMessageReceivedEvent -= Client_OnMessageReceivedEvent;
		_isRunning = false;
	}

	public event OrdersChangedHandler OnOrdersOpened;
	public event OrdersChangedHandler OnOrdersClosed;
	public event OrdersChangedHandler OnOrdersModified;
	public event OrdersChangedHandler OnOrdersReceived;
	public event ExceptionEventHandler OnException;

	public void Start()
	{
		if (_isDisposed)
			throw new ObjectDisposedException(GetType().Name);

		_isRunning = true;
		SendOrdersRequest();
	}

	/// <summary>
	/// Drives the polling loop: each orders reply schedules the next request, so the loop runs as
	/// long as the terminal keeps replying and _isRunning stays true. Other messages, such as a
	/// balance reply, start no further request.
	/// </summary>
	private async void Client_OnMessageReceivedEvent(MetaTraderAccountClient client, string message)
	{
		// Only messages whose first line is the "orders" header are treated as order data; the
		// header is stripped so the remaining text parses as plain CSV rows.
		if (!string.IsNullOrEmpty(message) && message.StartsWith("orders\r\n", StringComparison.OrdinalIgnoreCase))
		{
			message = message.Replace("orders\r\n", string.Empty, StringComparison.OrdinalIgnoreCase);
			InvokeEvents(message);

			await Task.Delay(100);
			SendOrdersRequest();
		}
	}

	private void AddOrder(MetaTraderOrderModel order)
	{
		_orders[order.Ticket] = order;
	}

	private void InvokeEvents(string message)
	{
		var orders = GetOrders(message);
		if (orders == null)
			return;

		// The first snapshot is taken as the baseline, so orders that already exist are reported
		// through OnOrdersReceived but never as opened.
		if (!_isOrdersPopulated)
		{
			foreach (var order in orders)
				_orders.TryAdd(order.Ticket, order);

			_isOrdersPopulated = true;
			OnOrdersReceived?.Invoke(this, orders);
		}
		else
		{
			OnOrdersReceived?.Invoke(this, orders);

			var openedOrders = new List<MetaTraderOrderModel>();
			var modifiedOrders = new List<MetaTraderOrderModel>();
			var closedOrders = new List<MetaTraderOrderModel>();

			foreach (var order in orders)
			{
				// A known ticket with an unchanged Type is checked field by field. It is stored
				// again either way, so later comparisons use the latest values. A known ticket
				// whose Type changed, with no matching CommentTicket, falls to the last branch and
				// is reported as opened.
				if (_orders.TryGetValue(order.Ticket, out var prevOrder) && prevOrder.Type == order.Type)
				{
					var changed = prevOrder.StopLoss != order.StopLoss
								  || prevOrder.TakeProfit != order.TakeProfit
								  || prevOrder.Volume != order.Volume
								  || prevOrder.Price != order.Price
								  || prevOrder.ExpiryTime != order.ExpiryTime;

					_orders[order.Ticket] = order;

					if (changed)
					{
						order.PreviousVolume = prevOrder.Volume;
						modifiedOrders.Add(order);
					}
				}
				else if (order.CommentTicket.HasValue && _orders.TryGetValue(order.CommentTicket.Value, out var replacedOrder))
				{
					// Reached when a ticket is new but its CommentTicket names a tracked ticket.
					// The old entry is swapped for the new ticket and reported as modified,
					// carrying the old volume in PreviousVolume.
					_orders.TryRemove(order.CommentTicket.Value, out _);
					_orders.TryAdd(order.Ticket, order);
					order.PreviousVolume = replacedOrder.Volume;
					modifiedOrders.Add(order);
				}
				else
				{
					AddOrder(order);
					openedOrders.Add(order);
				}
			}

			// Every ticket matched in this pass now holds the instance from the current batch.
			// Entries still holding an instance that is not in the batch were missing from the
			// snapshot, so they are reported as closed and removed.
			foreach (var order in Orders)
			{
				if (!orders.Contains(order))
				{
					closedOrders.Add(order);
					_orders.TryRemove(order.Ticket, out _);
				}
			}

			// Events fire only after the dictionary is fully updated, in the order opened,
			// modified, closed, and only for non-empty groups.
			if (openedOrders.Any())
				OnOrdersOpened?.Invoke(this, openedOrders.ToArray());

			if (modifiedOrders.Any())
				OnOrdersModified?.Invoke(this, modifiedOrders.ToArray());

			if (closedOrders.Any())
				OnOrdersClosed?.Invoke(this, closedOrders.ToArray());
		}
	}

	private MetaTraderOrderModel[] GetOrders(string message)
	{
		MetaTraderOrderModel[] orders = null;

		try
		{
			using var reader = new StringReader(message);
			using var parser = new CsvReader(reader, CultureInfo.InvariantCulture, false);
			// The first row is the header record, whose column names match the model's
			// properties; IO, null or parse errors are reported and yield null, so a failed read
			// is not taken for an empty snapshot.
			orders = parser.GetRecords<MetaTraderOrderModel>().ToArray();
		}
		catch (Exception ex) when (ex is IOException or ArgumentNullException or CsvHelperException)
		{
			OnException?.Invoke(this, ex);
		}

		return orders;
	}

	private async void SendOrdersRequest()
	{
		if (!_isRunning)
			return;

		try
		{
			await _client.SendMessage("orders");
		}
		catch (Exception ex)
		{
			OnException?.Invoke(this, ex);
		}
	}
}
