-- Stand-in add-on: bags.
print("BagKit")
