/*
 * Delivery progress states, from Available through Carrying to Delivered.
 */
namespace SelreVio.Standalone
{
    enum DeliveryTask { Available, Carrying, Delivered }
}
